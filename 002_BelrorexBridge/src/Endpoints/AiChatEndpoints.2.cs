/*
 * Handles a single-shot AI chat POST. The handler checks, in order, that there is at least one
 * message, that the posture is supported, and that an analysis request can be built from the
 * messages and the alert case service; the first failure returns 400 with a message. It then sends
 * the request to the AI provider in one call, records a metering event and returns the reply with
 * provider, model, token and timing details. The posture check and request builder are internal so
 * the streaming endpoint can run the same validation.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Domain.Intelligence;
using Belrorex.Loft.AI;
using Belrorex.Loft.Alerts.Investigation;

namespace Belrorex.Bridge.Endpoints;

public static class AiChatEndpoints
{
    public static RouteGroupBuilder MapAiChatEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost(
            "/ai/chat",
            async (
                ChatRequest request,
                [FromServices] ILoftAiProvider aiProvider,
                [FromServices] IUsageMeteringService metering,
                [FromServices] IAlertCaseService alertCaseService,
                CancellationToken ct) =>
            {
                if (request.Messages == null || request.Messages.Count == 0)
                {
                    return Results.BadRequest("At least one message is required.");
                }

                if (!IsSupportedPosture(request.Posture))
                {
                    return Results.BadRequest("Posture must be either 'ask' or 'explain'.");
                }

                // Building the request can throw on bad arguments or an unknown key, and the
                // helper turns those into a result, so the handler answers 400 instead of failing.
                var analysisRequestResult = await TryBuildAnalysisRequestAsync(request, alertCaseService, ct);
                if (!analysisRequestResult.IsValid)
                {
                    return Results.BadRequest(analysisRequestResult.Error);
                }

                var analysisRequest = analysisRequestResult.Request!;

                var response = await aiProvider.AnalyzeAsync(analysisRequest, ct);

                // Metering runs only after AnalyzeAsync returns, so a provider exception records
                // nothing; the event value is 1 per request, not the returned token count.
                await metering.RecordEventAsync(
                    "ai_tokens_used",
                    1,
                    System.Text.Json.JsonSerializer.Serialize(new { source = "ai_chat" }));

                return Results.Ok(new ChatResponse
                {
                    Response = response.Content,
                    TokensUsed = response.TokensUsed,
                    ProviderId = response.ProviderId,
                    ModelId = response.ModelId,
                    ProcessingTimeMs = (long)response.ProcessingTime.TotalMilliseconds,
                });
            });

        return group;
    }

    /// <summary>
    /// Only ArgumentException (and subclasses such as ArgumentNullException) and
    /// KeyNotFoundException become an invalid result carrying the exception message; every other
    /// exception propagates to the caller.
    /// </summary>
    internal static async Task<(bool IsValid, AnalysisRequest? Request, string? Error)> TryBuildAnalysisRequestAsync(
        ChatRequest request,
        IAlertCaseService alertCaseService,
        CancellationToken ct)
    {
        try
        {
            var analysisRequest = await AiChatContextSupport.BuildAnalysisRequestAsync(
                request.Messages,
                request.Posture,
                alertCaseService,
                ct);

            return (true, analysisRequest, null);
        }
        catch (ArgumentException ex)
        {
            return (false, null, ex.Message);
        }
        catch (KeyNotFoundException ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Any other value, including an undefined numeric enum value that deserialization let through,
    /// is rejected.
    /// </summary>
    internal static bool IsSupportedPosture(AiChatPostureDto posture)
        => posture is AiChatPostureDto.Ask or AiChatPostureDto.Explain;
}

public record ChatRequest
{
    public required List<ChatMessageDto> Messages { get; init; }

    /// <summary>
    /// Ask is used when the client omits posture.
    /// </summary>
    public AiChatPostureDto Posture { get; init; } = AiChatPostureDto.Ask;
    public string? CaseId { get; init; }
    public string? AlertInstanceId { get; init; }
    public string? AlertName { get; init; }
    public string? AlertSeverity { get; init; }
    public string? DeviceName { get; init; }
    public string? TriggerValue { get; init; }
    public string? AlertRuleType { get; init; }
    public string? AlertContextNotes { get; init; }
}

public record ChatResponse
{
    public required string Response { get; init; }

    public int TokensUsed { get; init; }

    public string? ProviderId { get; init; }

    public string? ModelId { get; init; }

    public long ProcessingTimeMs { get; init; }
}
