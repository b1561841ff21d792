using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Agent;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;

namespace Belrorex.Bridge.Features.AiAgent;

/// <summary>
/// Streaming surface for the AI Agent. Writes newline-delimited JSON
/// ("NDJSON") frames as the agent loop produces events. The frame shape
/// is intentionally simple — each line is a JSON object discriminated by
/// which optional fields are populated, no envelope, easy for a client
/// to parse with JSON.parse() per line.
///
/// Used in preference to Server-Sent Events (text/event-stream) because
/// EventSource supports only GET, and we need POST so the request body can
/// carry the prompt + product + context; fetch + ReadableStream handles that.
///
/// Frame types:
///
///   - `step`   — a reasoning step landed
///   - `delta`  — answer-text token chunk
///   - `done`   — terminal frame; carries Status, FinalAnswer (when present), Plan (when captured),
///                or Error when the run failed
///
/// Lifecycle: the endpoint validates the request, then iterates the
/// IAgentLoopService.RunStreamAsync enumerator and writes one frame per yielded
/// AgentStreamEvent. Cancellation propagates back to the agent loop.
///
/// After a clean completion the handler records one "ai_tokens_used"
/// metering event sized by the number of reasoning steps (clamped to 1..10).
/// A failed or cancelled stream records nothing.
///
/// Content-Type is application/x-ndjson; the response is flushed after each frame.
/// </summary>
public static class AiAgentStreamEndpoints
{
    /// <summary>
    /// Shared across requests because JsonSerializerOptions caches type metadata per instance, so
    /// building one per frame would repeat that work.
    /// </summary>
    private static readonly JsonSerializerOptions NdjsonOptions = new()
    {
        // Stable shape for clients — null fields are left out of each frame.
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static RouteGroupBuilder MapAiAgentStreamEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/ai/agent-stream", async (
            AgentRunRequest request,
            [FromServices] IAgentLoopService agentLoop,
            [FromServices] IUsageMeteringService metering,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
        {
            // Set before validation so that even the 400 error frames below go out as NDJSON.
            httpContext.Response.ContentType = "application/x-ndjson";

            if (string.IsNullOrWhiteSpace(request.Prompt))
            {
                // The status code must be set before the first write; once a frame is flushed the
                // headers are already sent.
                httpContext.Response.StatusCode = 400;
                await WriteFrameAsync(httpContext, new AgentStreamFrame
                {
                    Done = true,
                    Error = "prompt is required.",
                }, cancellationToken);
                return;
            }

            // ignoreCase lets "post", "Post" and "POST" all select the same product.
            if (!Enum.TryParse<AgentProduct>(request.Product, ignoreCase: true, out var product))
            {
                httpContext.Response.StatusCode = 400;
                await WriteFrameAsync(httpContext, new AgentStreamFrame
                {
                    Done = true,
                    Error = "Unknown product '" + request.Product + "'. Valid products: Post, Flock, Loft, Migrate.",
                }, cancellationToken);
                return;
            }

            var options = AiAgentEndpoints.BuildRunOptions(request);
            // Computed once before streaming and attached only to the successful done frame.
            var artifact = AiAgentEndpoints.MapArtifact(options);

            // Count reasoning steps as they stream so the clean
            // completion can record a metering event sized by them.
            var steps = 0;
            // Becomes true only on the completion event; a run that ends with an error frame or by
            // cancellation is never metered.
            var completed = false;
            try
            {
                // Each event is classified by the first non-null of Delta, Step and Error, in that
                // order; an event with none of them is the completion.
                await foreach (var evt in agentLoop.RunStreamAsync(product, request.Prompt, options, cancellationToken).WithCancellation(cancellationToken))
                {
                    if (evt.Delta is not null)
                    {
                        await WriteFrameAsync(httpContext, new AgentStreamFrame { Delta = evt.Delta, Done = false }, cancellationToken);
                    }
                    else if (evt.Step is not null)
                    {
                        steps++;
                        await WriteFrameAsync(httpContext, new AgentStreamFrame { Step = AiAgentEndpoints.MapStep(evt.Step), Done = false }, cancellationToken);
                    }
                    else if (evt.Error is not null)
                    {
                        await WriteFrameAsync(httpContext, new AgentStreamFrame { Done = true, Error = evt.Error }, cancellationToken);
                    }
                    else
                    {
                        // Status is expected to be non-null on this event; it becomes the done
                        // frame's status text.
                        completed = true;
                        await WriteFrameAsync(httpContext, new AgentStreamFrame
                        {
                            Done = true,
                            Status = evt.Status!.Value.ToString(),
                            FinalAnswer = evt.FinalAnswer,
                            Plan = evt.Plan,
                            Artifact = artifact,
                        }, cancellationToken);
                    }
                }

                // Clamp example: a run with 0 steps records 1, 4 steps records 4, and 25 steps
                // records 10.
                if (completed)
                {
                    // One metering event per clean completion. Only the step
                    // count and a source tag are recorded — never the prompt
                    // or any context fragment.
                    await metering.RecordEventAsync(
                        "ai_tokens_used",
                        Math.Clamp(steps, 1, 10),
                        JsonSerializer.Serialize(new { agent = "ai_agent_stream" }));
                }
            }
            catch (OperationCanceledException)
            {
                // Client disconnected mid-stream — expected, don't double-signal.
            }
            catch (Exception ex)
            {
                await WriteFrameAsync(httpContext, new AgentStreamFrame { Done = true, Error = ex.Message }, cancellationToken);
            }
        });

        return group;
    }

    /// <summary>
    /// Writes one JSON object plus "\n" and flushes, so the client receives each frame as it is
    /// produced instead of when buffers fill.
    /// </summary>
    private static async Task WriteFrameAsync(
        HttpContext http,
        AgentStreamFrame frame,
        CancellationToken ct)
    {
        // No indentation, and JSON escapes newlines inside strings, so each serialized frame is
        // exactly one line.
        var json = JsonSerializer.Serialize(frame, NdjsonOptions);
        await http.Response.WriteAsync(json + "\n", ct);
        await http.Response.Body.FlushAsync(ct);
    }
}
