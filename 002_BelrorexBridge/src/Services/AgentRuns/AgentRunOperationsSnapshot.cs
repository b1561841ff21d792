namespace Belrorex.Bridge.Services.AgentRuns;

/// <summary>
/// The background agent runs as operations see them: the limits in force and one summary row per
/// retained run (no prompts or answers).
/// </summary>
public sealed record AgentRunOperationsSnapshot(
    int MaxConcurrentRuns,
    int RetentionLimit,
    IReadOnlyList<AgentRunSummary> Runs);
