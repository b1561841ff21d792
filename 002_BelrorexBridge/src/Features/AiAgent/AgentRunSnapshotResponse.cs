using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Features.AiAgent;

/// <summary>
/// JSON snapshot of a single agent run. Suitable for replaying a run by ID
/// and for debugging past runs.
///
/// TerminalMetered, when true, means this run already reached a terminal
/// state that was metered. PauseReason, when set, carries the
/// machine-readable reason a Paused run paused ("budget-exceeded").
/// </summary>
public record AgentRunSnapshotResponse
{
    public required string RunId { get; init; }
    public required string Product { get; init; }
    public required string State { get; init; }
    public required DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    /// <summary>
    /// Required at construction, unlike Plan, so clients can iterate it without the null check Plan
    /// needs.
    /// </summary>
    public required IReadOnlyList<AgentStepResponse> Steps { get; init; }
    public string? FinalAnswer { get; init; }
    /// <summary>
    /// Error and FinalAnswer are independent nullables; the record itself does not stop both being
    /// set.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Included whenever the run captured a plan. Null otherwise;
    /// client should hide the planning lane entirely in that case.
    /// </summary>
    public IReadOnlyList<string>? Plan { get; init; }

    /// <summary>
    /// True when the run reached a terminal state and so
    /// this run was already metered.
    /// </summary>
    public bool TerminalMetered { get; init; }

    /// <summary>
    /// Machine-readable reason a Paused run paused (e.g. "budget-exceeded");
    /// null on a run that never paused.
    /// </summary>
    public string? PauseReason { get; init; }
}
