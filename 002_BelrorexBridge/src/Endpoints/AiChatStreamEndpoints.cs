/*
 * Streams an AI chat reply as newline-delimited JSON, writing and flushing each provider chunk as
 * one camelCase frame so the client sees text as it arrives. Validation reuses the single-shot
 * endpoint's posture check and request builder, and each validation failure is reported as one
 * terminal error frame with status 400. While streaming, the handler remembers whether the
 * provider sent a done chunk; if the sequence ends without one, it appends its own terminal error
 * frame. A metering event is recorded only when a done chunk arrived without an error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Domain.Intelligence;
using Belrorex.Loft.AI;
using Belrorex.Loft.Alerts.Investigation;

namespace Belrorex.Bridge.Endpoints;

public static class AiChatStreamEndpoints
{
    /// <summary>
    /// With camelCase and nulls omitted, a text frame serializes as {"delta":"Hi","done":false},
    /// with no tokensUsed or error keys.
    /// </summary>
    private static readonly JsonSerializerOptions NdjsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static RouteGroupBuilder MapAiChatStreamEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost(
            "/ai/chat-stream",
            async (
                ChatRequest request,
                [FromServices] ILoftAiProvider aiProvider,
                [FromServices] IUsageMeteringService metering,
                [FromServices] IAlertCaseService alertCaseService,
                HttpContext httpContext,
                CancellationToken cancellationToken) =>
            {
                // The content type must be set before the first write, because flushing a frame
                // sends the headers.
                httpContext.Response.ContentType = "application/x-ndjson";

                if (request.Messages == null || request.Messages.Count == 0)
                {
                    // The status is set before WriteFrameAsync flushes; once the body has started,
                    // the headers are already sent and the status can no longer change.
                    httpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await WriteFrameAsync(httpContext, new ChatStreamFrame
                    {
                        Done = true,
                        Error = "At least one message is required.",
                    }, cancellationToken);
                    return;
                }

                if (!AiChatEndpoints.IsSupportedPosture(request.Posture))
                {
                    httpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await WriteFrameAsync(httpContext, new ChatStreamFrame
                    {
                        Done = true,
                        Error = "Posture must be either 'ask' or 'explain'.",
                    }, cancellationToken);
                    return;
                }

                var analysisRequestResult = await AiChatEndpoints.TryBuildAnalysisRequestAsync(
                    request,
                    alertCaseService,
                    cancellationToken);
                if (!analysisRequestResult.Ok)
                {
                    httpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await WriteFrameAsync(httpContext, new ChatStreamFrame
                    {
                        Done = true,
                        Error = analysisRequestResult.Error,
                    }, cancellationToken);
                    return;
                }

                var analysisRequest = analysisRequestResult.Request;

                // These track the latest done chunk; if the provider sends more than one, the last
                // one's error decides metering.
                var sawTerminal = false;
                string? terminalError = null;

                try
                {
                    await foreach (var chunk in aiProvider
                        .AnalyzeStreamAsync(analysisRequest, cancellationToken)
                        .WithCancellation(cancellationToken))
                    {
                        if (chunk.Done)
                        {
                            sawTerminal = true;
                            terminalError = chunk.Error;
                        }

                        // Every chunk is forwarded, the terminal one included, and any chunks
                        // after a done chunk are forwarded too.
                        await WriteFrameAsync(httpContext, ToFrame(chunk), cancellationToken);
                    }

                    // This ensures the client still receives a done frame when the provider's
                    // sequence ends without one.
                    if (!sawTerminal)
                    {
                        await WriteFrameAsync(httpContext, new ChatStreamFrame
                        {
                            Done = true,
                            Error = "The AI provider stream ended unexpectedly.",
                        }, cancellationToken);
                    }

                    // Nothing is metered on a provider error chunk or a missing terminal chunk.
                    if (sawTerminal && terminalError == null)
                    {
                        await metering.RecordEventAsync(
                            "ai_tokens_used",
                            1,
                            JsonSerializer.Serialize(new { source = "ai_chat_stream" }));
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Client disconnected; nothing to do.
                }
                catch (Exception ex)
                {
                    // The when filter above swallows only cancellation of this request's token;
                    // any other exception, including a cancellation from another source, ends up
                    // here and is sent as a terminal frame carrying the exception message without
                    // changing the status code.
                    await WriteFrameAsync(httpContext, new ChatStreamFrame
                    {
                        Done = true,
                        Error = ex.Message,
                    }, cancellationToken);
                }
            });

        return group;
    }

    /// <summary>
    /// Empty deltas become null and are dropped by the serializer, and tokens are reported only on
    /// a successful terminal chunk. For example, a done chunk with error "timeout" becomes
    /// {"done":true,"error":"timeout"}.
    /// </summary>
    private static ChatStreamFrame ToFrame(AiStreamChunk chunk)
        => new()
        {
            Delta = string.IsNullOrEmpty(chunk.Delta) ? null : chunk.Delta,
            Done = chunk.Done,
            TokensUsed = chunk.Done && chunk.Error == null ? chunk.TokensUsed : null,
            Error = chunk.Error,
        };

    /// <summary>
    /// Each frame is one JSON line ending in a newline, flushed at once so it is not held in the
    /// response buffer.
    /// </summary>
    private static async Task WriteFrameAsync(HttpContext http, ChatStreamFrame frame, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(frame, NdjsonOptions);
        await http.Response.WriteAsync(json + "\n", ct);
        await http.Response.Body.FlushAsync(ct);
    }
}

/// <summary>
/// One NDJSON line of the stream; a frame with Done true is the last the handler intends the client
/// to act on, carrying either the token count or an error.
/// </summary>
public record ChatStreamFrame
{
    public string? Delta { get; init; }

    public bool Done { get; init; }

    public int? TokensUsed { get; init; }

    public string? Error { get; init; }
}
