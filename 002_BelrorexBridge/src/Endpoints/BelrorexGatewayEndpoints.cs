using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Generation;
using Belrorex.Core.Generation.Types;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// The routes the Belrorex gateway forwards to the Bridge (ADR-057): batch generation of messages
/// through <see cref="IMessageGenerationService"/>.
/// </summary>
public static class BelrorexGatewayEndpoints
{
    /// <summary>Maps <c>POST /v1/engine/generate/batch</c>.</summary>
    public static IEndpointRouteBuilder MapBelrorexGatewayEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/v1/engine/generate/batch", async (
            GenerateBatchRequest request,
            HttpResponse httpResponse,
            [FromServices] IMessageGenerationService generationService,
            [FromServices] IUsageMeteringService metering) =>
        {
            if (request.Items is not { Count: > 0 })
                return ApiResults.BadRequest("INVALID_REQUEST", "A batch needs at least one item.");

            var options = GenerationDeterminism.ResolveRun(new GenerationOptions
            {
                Seed = request.Seed,
                Hl7Version = request.Hl7Version ?? "2.3",
                Hl7VersionExplicit = request.Hl7Version != null,
                Type = Enum.TryParse<PatientType>(request.PatientType, ignoreCase: true, out var patientType)
                    ? patientType
                    : PatientType.Adult,
            });

            // Each item runs under its own seed (batch seed + index), so two items of one type do
            // not repeat each other's messages, and the whole batch replays from the batch seed.
            var results = new List<GenerateBatchItemResult>(request.Items.Count);
            for (var i = 0; i < request.Items.Count; i++)
            {
                var item = request.Items[i];
                var itemSeed = unchecked(options.Seed!.Value + i);
                var result = await generationService.GenerateSyntheticDataAsync(
                    item.Standard, item.MessageType, item.Count, options with { Seed = itemSeed });
                results.Add(result.IsSuccess
                    ? new GenerateBatchItemResult
                    {
                        Standard = item.Standard, MessageType = item.MessageType, Seed = itemSeed, Messages = result.Value,
                    }
                    : new GenerateBatchItemResult
                    {
                        Standard = item.Standard, MessageType = item.MessageType, Seed = itemSeed,
                        Error = new ApiError { Code = result.Error.Code, Message = result.Error.Message },
                    });
            }

            var total = results.Sum(r => r.Messages.Count);
            if (total > 0)
            {
                // Metered under the same event as /api/generate.
                await metering.RecordEventAsync(GenerateEndpoints.GenerateEventType, total,
                    System.Text.Json.JsonSerializer.Serialize(new { batchItems = request.Items.Count }));
            }

            GenerationRunHeaders.Write(httpResponse, options);
            return Results.Ok(ApiResponse<GenerateBatchResponse>.Ok(new GenerateBatchResponse
            {
                Items = results,
                TotalMessages = total,
                Seed = options.Seed!.Value,
            }));
        })
        .Produces<ApiResponse<GenerateBatchResponse>>();

        return app;
    }
}
