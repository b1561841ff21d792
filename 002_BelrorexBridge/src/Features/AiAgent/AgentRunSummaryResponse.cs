namespace Belrorex.Bridge.Features.AiAgent;

/// <summary>
/// One row in the run-history list.
///
/// TerminalMetered is true when the run reached a terminal state that was
/// already metered, so the client can disable this row's Step actions.
/// PauseReason is set (e.g. "budget-exceeded") only on Paused runs.
/// </summary>
public sealed record AgentRunSummaryResponse
{
    public required string RunId { get; init; }
    public required string Product { get; init; }
    public required string State { get; init; }
    public required DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public required int StepCount { get; init; }
    /// <summary>
    /// Defaults to false when not set, so the client keeps Step actions enabled unless told
    /// otherwise.
    /// </summary>
    public bool TerminalMetered { get; init; }
    public string? PauseReason { get; init; }
}
