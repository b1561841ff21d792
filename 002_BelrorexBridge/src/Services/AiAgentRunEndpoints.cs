/*
 * Exposes agent runs over HTTP by mapping routes onto a caller-supplied route group, with every
 * handler delegating to AgentRunJobService and turning its results into ApiResponse envelopes.
 * Service error codes become HTTP statuses here: unknown run 404, resume of a run that is not
 * paused 409, concurrency limit 429, anything else 400. The run snapshot and stream routes look up
 * the run by id. The stream route then writes newline-delimited JSON frames from the run's tail,
 * flushing after each one. The aliases at the top pick the Agent and Features.AiAgent types over
 * the same-named Contracts records, so those names below refer to the aliased types.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.AgentRuns;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using AgentRunRequest = Belrorex.Bridge.Agent.AgentRunRequest;
using AgentRunListResponse = Belrorex.Bridge.Features.AiAgent.AgentRunListResponse;
using AgentRunSnapshotResponse = Belrorex.Bridge.Features.AiAgent.AgentRunSnapshotResponse;
using AgentRunSummaryResponse = Belrorex.Bridge.Features.AiAgent.AgentRunSummaryResponse;
using AgentStreamFrame = Belrorex.Bridge.Features.AiAgent.AgentStreamFrame;

namespace Belrorex.Bridge.Services;

/// <summary>
/// The agent-run endpoints. Start/status/stream are thin wrappers over <see cref="AgentRunJobService"/>.
/// </summary>
public static class AiAgentRunEndpoints
{
    /// <summary>Maps the ai/agent-runs endpoint set onto an existing group.</summary>
    public static RouteGroupBuilder MapAiAgentRunEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/ai/agent-runs", async (
            AgentRunRequest request,
            [FromServices] AgentRunJobService runs,
            CancellationToken cancellationToken) =>
        {
            // The prompt is checked before the product, so a request that has both problems
            // reports only the missing prompt.
            if (string.IsNullOrWhiteSpace(request.Prompt))
            {
                return Results.BadRequest(ApiResponse<AgentRunStartResponse>.Fail("INVALID_REQUEST", "prompt is required."));
            }

            // Parsing ignores case, so "loft" and "Loft" both select the same product; any name
            // that does not parse is rejected with the list of valid names.
            if (!Enum.TryParse<AgentProduct>(request.Product, ignoreCase: true, out var product))
            {
                return Results.BadRequest(ApiResponse<AgentRunStartResponse>.Fail(
                    "INVALID_REQUEST", $"Unknown product '{request.Product}'. Valid products: Post, Flock, Loft, Migrate."));
            }

            var options = AiAgentEndpoints.BuildRunOptions(request);

            // The request's cancellation token is passed to the start call, so a client that
            // disconnects may abort the start itself.
            var started = await runs.StartAsync(product, request.Prompt, options, cancellationToken);
            if (started.IsFailure)
            {
                // Only the concurrency-limit code reaches the client unchanged; every other
                // failure is reported as AGENT_ERROR, though the service's message is still
                // forwarded.
                var code = started.Error!.Code == "AGENT_RUN_CONCURRENCY_LIMIT" ? "AGENT_RUN_CONCURRENCY_LIMIT" : "AGENT_ERROR";
                return Results.Json(
                    ApiResponse<AgentRunStartResponse>.Fail(code, started.Error.Message),
                    statusCode: code == "AGENT_RUN_CONCURRENCY_LIMIT" ? StatusCodes.Status429TooManyRequests : StatusCodes.Status400BadRequest);
            }

            return Results.Ok(ApiResponse<AgentRunStartResponse>.Ok(new AgentRunStartResponse { RunId = started.Value! }));
        });

        // Always answers 200; the count is whatever StopAll reports, which can be zero when
        // nothing is in flight.
        group.MapPost("/ai/agent-runs/stop-all", ([FromServices] AgentRunJobService runs) =>
            Results.Ok(ApiResponse<AgentRunStopAllResponse>.Ok(new AgentRunStopAllResponse { StoppedRuns = runs.StopAll() })));

        // The retention limit is read from the service constant, so the client does not have to
        // hardcode how many completed runs are kept.
        group.MapGet("/ai/agent-runs", ([FromServices] AgentRunJobService runs) =>
            Results.Ok(ApiResponse<AgentRunListResponse>.Ok(new AgentRunListResponse
            {
                Runs = runs.ListSummaries().Select(ToSummaryResponse).ToList(),
                RetentionLimit = AgentRunJobService.RetentionLimit,
            })));

        group.MapPost("/ai/agent-runs/{id}/stop", (string id, [FromServices] AgentRunJobService runs) =>
        {
            var result = runs.RequestCancellation(id);
            if (result.IsSuccess)
            {
                return Results.Ok(ApiResponse<AgentRunSummaryResponse>.Ok(ToSummaryResponse(result.Value!)));
            }

            // A missing run becomes 404 NOT_FOUND; any other failure becomes 400 AGENT_ERROR.
            var (code, status) = result.Error!.Code == "AGENT_RUN_NOT_FOUND"
                ? ("NOT_FOUND", StatusCodes.Status404NotFound)
                : ("AGENT_ERROR", StatusCodes.Status400BadRequest);
            return Results.Json(ApiResponse<AgentRunSummaryResponse>.Fail(code, result.Error.Message), statusCode: status);
        });

        group.MapPost("/ai/agent-runs/{id}/resume", async (string id, [FromServices] AgentRunJobService runs, CancellationToken cancellationToken) =>
        {
            var result = await runs.ResumeAsync(id, cancellationToken);
            if (result.IsSuccess)
            {
                return Results.Ok(ApiResponse<AgentRunSnapshotResponse>.Ok(result.Value!));
            }

            // Service codes map to client codes and statuses; a code not listed here falls through
            // to 400 AGENT_ERROR.
            var (code, status) = result.Error!.Code switch
            {
                "AGENT_RUN_NOT_FOUND" => ("NOT_FOUND", StatusCodes.Status404NotFound),
                "AGENT_RUN_NOT_PAUSED" => ("INVALID_REQUEST", StatusCodes.Status409Conflict),
                "AGENT_RUN_CONCURRENCY_LIMIT" => ("AGENT_RUN_CONCURRENCY_LIMIT", StatusCodes.Status429TooManyRequests),
                _ => ("AGENT_ERROR", StatusCodes.Status400BadRequest),
            };
            return Results.Json(ApiResponse<AgentRunSnapshotResponse>.Fail(code, result.Error.Message), statusCode: status);
        });

        group.MapGet("/ai/agent-runs/{id}", (string id, [FromServices] AgentRunJobService runs) =>
        {
            // A null here can also mean the run aged out of the retained history, as the 404
            // message says.
            var run = runs.TryGet(id);
            return run is null
                ? Results.NotFound(ApiResponse<AgentRunSnapshotResponse>.Fail("NOT_FOUND", $"No agent run '{id}'. It may have aged out of the run history."))
                : Results.Ok(ApiResponse<AgentRunSnapshotResponse>.Ok(run.Snapshot()));
        });

        group.MapGet("/ai/agent-runs/{id}/stream", async (string id, [FromServices] AgentRunJobService runs, HttpContext httpContext, CancellationToken cancellationToken) =>
        {
            // The content type is set before the lookup, so the not-found reply is also NDJSON:
            // one frame with Done set and an Error message.
            httpContext.Response.ContentType = "application/x-ndjson";
            var run = runs.TryGet(id);
            if (run is null)
            {
                httpContext.Response.StatusCode = StatusCodes.Status404NotFound;
                await WriteFrameAsync(httpContext, new AgentStreamFrame { Done = true, Error = $"No agent run '{id}'." }, cancellationToken);
                return;
            }

            try
            {
                // The loop ends when the run's tail completes; a client disconnect cancels the
                // token and the resulting exception is swallowed below.
                await foreach (var frame in run.TailAsync(cancellationToken))
                {
                    await WriteFrameAsync(httpContext, frame, cancellationToken);
                }
            }
            catch (OperationCanceledException) { /* client went away — nothing to clean up server-side */ }
        });

        return group;
    }

    /// <summary>
    /// One frame becomes one JSON line. Flushing after each write pushes the frame to the client
    /// immediately, instead of leaving it in the response buffer until the run ends.
    /// </summary>
    private static async Task WriteFrameAsync(HttpContext http, AgentStreamFrame frame, CancellationToken ct)
    {
        var line = JsonSerializer.Serialize(frame, NdjsonOptions);
        await http.Response.WriteAsync(line + "\n", ct);
        await http.Response.Body.FlushAsync(ct);
    }

    /// <summary>
    /// A field-by-field copy from the service summary into the wire record.
    /// </summary>
    private static AgentRunSummaryResponse ToSummaryResponse(AgentRunSummary summary) => new()
    {
        RunId = summary.RunId,
        Product = summary.Product,
        State = summary.State,
        StartedAt = summary.StartedAt,
        CompletedAt = summary.CompletedAt,
        StepCount = summary.StepCount,
        TerminalMetered = summary.TerminalMetered,
        PauseReason = summary.PauseReason,
    };

    /// <summary>
    /// Property names are camelCase and null properties are left out, so a frame whose Error is
    /// null carries no error key at all.
    /// </summary>
    private static readonly JsonSerializerOptions NdjsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
