/*
 * Immutable request and response records for an agent run: the request carries a required product
 * and prompt plus optional context, plan and seed-target settings, and the response returns
 * status, final answer, steps, and an optional plan and artifact binding.
 */
using System.Collections.Generic;
using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Agent;

/// <summary>
/// Record equality compares members, but list members such as ApprovedPlan compare by reference, so
/// two requests holding different list instances with equal contents are not equal.
/// </summary>
public record AgentRunRequest
{
    public required string Product { get; init; }
    public required string Prompt { get; init; }
    public ChatContext? Context { get; init; }
    public AgentFocusedArtifact? FocusedArtifact { get; init; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? PlanOnly { get; init; }
    public IReadOnlyList<string>? ApprovedPlan { get; init; }
    public string? Mode { get; init; }
    public string? SendTarget { get; init; }
    public string? TaskFamily { get; init; }
    public Belrorex.Bridge.Agent.AgentSeedTargetRequest? SeedTarget { get; init; }
}

public record AgentSeedTargetRequest
{
    public string? Summary { get; init; }
    public string? Fingerprint { get; init; }
    public string? WriteStrategy { get; init; }
    public string? SyntheticPrefix { get; init; }
    /// <summary>
    /// Nullable, so a missing estimate is null rather than zero.
    /// </summary>
    public long? TotalRowEstimate { get; init; }
    public bool? DestructiveReplacementAuthorized { get; init; }
    public string? ConnectionString { get; init; }
    public string? Provider { get; init; }
    public IReadOnlyList<AgentSeedTableEstimateRequest>? TableEstimates { get; init; }
}

public record AgentSeedTableEstimateRequest
{
    public string? TableName { get; init; }
    public string? IdColumn { get; init; }
    public long? RowEstimate { get; init; }
}

public record AgentArtifactBindingInfo
{
    public string? Digest { get; init; }
    public string? Surface { get; init; }
    public string? Mode { get; init; }
}

public record AgentFocusedArtifact
{
    public string? Message { get; init; }
    public string? Surface { get; init; }
}

public record AgentRunResponse
{
    public required string Status { get; init; }
    public required string FinalAnswer { get; init; }
    /// <summary>
    /// Required, so it must be set whenever a response is built.
    /// </summary>
    public required IReadOnlyList<AgentStepResponse> Steps { get; init; }
    public IReadOnlyList<string>? Plan { get; init; }
    public AgentArtifactBindingInfo? Artifact { get; init; }
}
