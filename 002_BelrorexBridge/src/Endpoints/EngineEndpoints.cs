using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Generation;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// The engine-builder routes: which message types the generation engine builds, and building one
/// message with chosen field values, the rest generated around them.
/// </summary>
public static class EngineEndpoints
{
    /// <summary>Maps <c>GET /v1/engine/builder/message-types</c> and <c>POST /v1/engine/builder/build</c>.</summary>
    public static IEndpointRouteBuilder MapEngineBuilderEndpoints(IEndpointRouteBuilder app)
    {
        var builder = app.MapGroup("/v1/engine/builder");

        builder.MapGet("/message-types", (
            string? standard,
            [FromServices] IEnumerable<IMessageGenerationPlugin> plugins) =>
        {
            var standards = plugins
                .Where(p => string.IsNullOrWhiteSpace(standard)
                            || string.Equals(p.StandardName, standard.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(p => new EngineStandardDto { Standard = p.StandardName, MessageTypes = p.GetSupportedMessageTypes() })
                .ToList();
            return Results.Ok(ApiResponse<IReadOnlyList<EngineStandardDto>>.Ok(standards));
        })
        .Produces<ApiResponse<IReadOnlyList<EngineStandardDto>>>();

        builder.MapPost("/build", async (
            BuildMessageRequest request,
            HttpResponse httpResponse,
            [FromServices] IMessageGenerationService generationService) =>
        {
            var options = GenerationDeterminism.ResolveRun(new GenerationOptions
            {
                Seed = request.Seed,
                Hl7Version = request.Hl7Version ?? "2.3",
                Hl7VersionExplicit = request.Hl7Version != null,
                AdhocLockedValues = request.Fields is { Count: > 0 }
                    ? request.Fields.Select(f => new AdhocLockedValue
                    {
                        FieldPath = f.FieldPath,
                        Value = f.Value,
                        DataType = f.DataType,
                    }).ToList()
                    : null,
            });

            var result = await generationService.GenerateSyntheticDataAsync(request.Standard, request.MessageType, 1, options);
            if (result.IsFailure)
                return ApiResults.BadRequest(result.Error.Code, result.Error.Message);

            GenerationRunHeaders.Write(httpResponse, options);
            return Results.Ok(ApiResponse<BuildMessageResponse>.Ok(new BuildMessageResponse
            {
                Message = result.Value[0],
                Seed = options.Seed!.Value,
            }));
        })
        .Produces<ApiResponse<BuildMessageResponse>>();

        return app;
    }
}
