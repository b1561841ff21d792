/*
 * Exposes one agent endpoint that checks the request, turns it into run options, runs the agent
 * loop and maps the result into the response. The handler rejects a blank prompt or an unknown
 * product before any model work starts. BuildRunOptions feeds the loop, and the same options
 * object is reused by MapResponse, so the artifact binding echoed to the client matches what the
 * loop ran with. Usage is recorded only after a successful run.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Agent;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using AgentRunRequest = Belrorex.Bridge.Agent.AgentRunRequest;

namespace Belrorex.Bridge;

/// <summary>
/// <c>POST /ai/agent</c> — one user turn into a model-driven agent that picks
/// its own tools. Sits beside the single-shot <c>/ai/chat</c> rather than
/// replacing it.
/// </summary>
public static class AiAgentEndpoints
{
    /// <summary>
    /// Ceiling on the metered credits recorded for one agent run: one credit per
    /// model step, clamped between 1 and this value.
    /// </summary>
    public const int MeteredStepCeiling = 10;

    /// <summary>
    /// Mapped by the caller; kept as a route-group extension (not a global map)
    /// so the endpoint surface is explicit at the composition root.
    /// </summary>
    public static RouteGroupBuilder MapAiAgentEndpoints(this RouteGroupBuilder group)
    {
        // The request body binds to AgentRunRequest, the loop and metering services come from DI,
        // and the cancellation token is passed through to the agent run.
        group.MapPost("/ai/agent", async Task<IResult> (
            AgentRunRequest request,
            [FromServices] IAgentLoopService agentLoop,
            [FromServices] IUsageMeteringService metering,
            CancellationToken cancellationToken) =>
        {
            // Checking the prompt first means the product check and the agent loop never see an
            // empty or whitespace-only turn.
            if (string.IsNullOrWhiteSpace(request.Prompt))
            {
                return Results.BadRequest(ApiResponse<AgentRunResponse>.Fail(
                    "INVALID_REQUEST",
                    "prompt is required."));
            }

            // Product names match regardless of case, so "flock" and "FLOCK" both resolve to the
            // same enum value.
            if (!Enum.TryParse<AgentProduct>(request.Product, ignoreCase: true, out var product))
            {
                return Results.BadRequest(ApiResponse<AgentRunResponse>.Fail(
                    "INVALID_REQUEST",
                    $"Unknown product '{request.Product}'. Valid products: Post, Flock, Loft, Migrate."));
            }

            var options = BuildRunOptions(request);

            // The options object is kept in a local because MapResponse reads the digest, surface
            // and mode from it again.
            var result = await agentLoop.RunAsync(product, request.Prompt, options, cancellationToken);

            // A failed run returns 400 with the loop's error message, and the metering call below
            // is skipped, so failed runs are never billed.
            if (result.IsFailure)
            {
                return Results.BadRequest(ApiResponse<AgentRunResponse>.Fail(
                    "AGENT_ERROR",
                    result.Error.Message));
            }

            // Record the agent run as a usage event.
            await metering.RecordEventAsync(
                "ai_tokens_used",
                count: Math.Clamp(result.Value.Steps.Count, 1, MeteredStepCeiling),
                metadata: System.Text.Json.JsonSerializer.Serialize(
                    new { source = "ai_agent" }));

            // Steps are counted at 1 credit each and clamped to 1..10 for metering, e.g. 0 steps
            // records 1 and 25 steps records 10.
            return Results.Ok(ApiResponse<AgentRunResponse>.Ok(
                MapResponse(result.Value, options)));
        });

        return group;
    }

    /// <summary>
    /// Builds the agent run options, including the context block (focused
    /// artifact before the chat context) and the focused artifact's digest.
    /// </summary>
    internal static AgentRunOptions BuildRunOptions(AgentRunRequest request)
    {
        // The same message feeds both the raw field and the digest, so the two always describe one
        // artifact, and a null artifact leaves both derived from null.
        var focused = request.FocusedArtifact?.Message;
        return new AgentRunOptions
        {
            ContextBlock = AgentContextBlock.Build(request.FocusedArtifact, request.Context),
            PlanOnly = request.PlanOnly ?? false,
            ApprovedPlan = request.ApprovedPlan,
            // Never capture the raw focused message as if it were the digest.
            FocusedArtifactMessage = focused,
            FocusedArtifactDigest = ArtifactBinding.Digest(focused),
            FocusedArtifactSurface = request.FocusedArtifact?.Surface,
            // The mode the client rendered the turn under rides the bound
            // payload; clients that omit the top-level field may use pane.data.mode.
            ValidationMode = ResolveMode(request),
            DisclosedSendTarget = string.IsNullOrWhiteSpace(request.SendTarget) ? null : request.SendTarget,
            DisclosedSeedTarget = MapSeedTarget(request.SeedTarget),
            TaskFamily = string.IsNullOrWhiteSpace(request.TaskFamily) ? null : request.TaskFamily,
        };
    }

    /// <summary>
    /// Returns null unless both Summary and Fingerprint are non-blank; any other missing field gets
    /// a default instead of rejecting the seed.
    /// </summary>
    internal static DisclosedSeedTarget? MapSeedTarget(AgentSeedTargetRequest? seed)
    {
        if (seed is null
            || string.IsNullOrWhiteSpace(seed.Summary)
            || string.IsNullOrWhiteSpace(seed.Fingerprint))
        {
            return null;
        }

        // A blank or whitespace strategy falls back to the default string; a provided one is
        // trimmed.
        var strategy = string.IsNullOrWhiteSpace(seed.WriteStrategy)
            ? "fk-ordered synthetic-prefix INSERT"
            : seed.WriteStrategy.Trim();

        // ConnectionString is copied as given, without trimming, while the other text fields are
        // trimmed. Table entries with blank names are dropped, and a blank IdColumn becomes "id".
        return new DisclosedSeedTarget
        {
            Summary = seed.Summary.Trim(),
            Fingerprint = seed.Fingerprint.Trim(),
            WriteStrategy = strategy,
            SyntheticPrefix = string.IsNullOrWhiteSpace(seed.SyntheticPrefix)
                ? "FLOCK_"
                : seed.SyntheticPrefix.Trim(),
            TotalRowEstimate = seed.TotalRowEstimate ?? 0,
            DestructiveReplacementAuthorized = seed.DestructiveReplacementAuthorized ?? false,
            ConnectionString = seed.ConnectionString,
            Provider = string.IsNullOrWhiteSpace(seed.Provider) ? null : seed.Provider.Trim(),
            TableEstimates = (seed.TableEstimates ?? Array.Empty<AgentSeedTableEstimateRequest>())
                .Where(t => !string.IsNullOrWhiteSpace(t.TableName))
                .Select(t => new DisclosedSeedTableEstimate
                {
                    TableName = t.TableName!.Trim(),
                    IdColumn = string.IsNullOrWhiteSpace(t.IdColumn) ? "id" : t.IdColumn.Trim(),
                    RowEstimate = t.RowEstimate ?? 0
                })
                .ToList(),
        };
    }

    /// <summary>
    /// Returns null only when there is neither a digest nor a mode. A surface on its own does not
    /// produce binding info.
    /// </summary>
    internal static AgentArtifactBindingInfo? MapArtifact(AgentRunOptions options)
    {
        if (options.FocusedArtifactDigest is null && options.ValidationMode is null)
            return null;
        return new AgentArtifactBindingInfo
        {
            Digest = options.FocusedArtifactDigest,
            Surface = options.FocusedArtifactSurface,
            Mode = options.ValidationMode,
        };
    }

    /// <summary>
    /// The top-level Mode takes priority. Otherwise the value comes from the pane data's "mode"
    /// key, which may be a JsonElement when it was deserialized from JSON, or a plain string.
    /// </summary>
    private static string? ResolveMode(AgentRunRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Mode))
            return request.Mode;

        var data = request.Context?.Pane?.Data;
        if (data is null || !data.TryGetValue("mode", out var raw))
            return null;

        // Only string-kind JsonElements yield a value; a numeric or object "mode" falls through to
        // the cast below and resolves to null.
        if (raw is System.Text.Json.JsonElement element
            && element.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            return element.GetString();
        }

        // Any non-string, non-JsonElement value also gives null here.
        return raw as string;
    }

    /// <summary>
    /// Status is sent as the enum name, and each step is projected through MapStep in order.
    /// </summary>
    private static AgentRunResponse MapResponse(AgentRunResult result, AgentRunOptions options)
    {
        return new AgentRunResponse
        {
            Status = result.Status.ToString(),
            FinalAnswer = result.FinalAnswer,
            Steps = result.Steps.Select(MapStep).ToList(),
            Plan = result.Plan,
            Artifact = MapArtifact(options),
        };
    }

    /// <summary>
    /// A null ExecutionStatus stays null in the response rather than becoming an empty string.
    /// </summary>
    internal static AgentStepResponse MapStep(AgentStep step) =>
        new()
        {
            Role = step.Message.Role.ToString(),
            Message = step.Message.Content,
            ToolCalls = step.ToolTurns.Select(t => new AgentToolCallResponse
            {
                Tool = t.ToolName,
                Arguments = t.ArgumentsJson,
                Result = t.Result,
                ExecutionStatus = t.ExecutionStatus?.ToString(),
                Verification = t.Verification,
                VerificationStatus = t.VerificationStatus,
            }).ToList(),
        };
}
