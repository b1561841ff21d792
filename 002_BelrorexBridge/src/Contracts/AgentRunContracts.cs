using System.ComponentModel.DataAnnotations;

namespace Belrorex.Bridge.Contracts;

/// <summary>Body for <c>POST /ai/agent-runs</c>. Same validation contract as <see cref="AgentRequest"/>.</summary>
public sealed record AgentRunRequest
{
    /// <summary>
    /// Kept as a string so an unknown product reaches the endpoint, which parses it
    /// case-insensitively and answers 400 with the list of valid names.
    /// </summary>
    public required string Product { get; init; }

    /// <summary>
    /// The start endpoint checks for a blank prompt itself rather than relying on these attributes.
    /// </summary>
    [Required(AllowEmptyStrings = false)]
    [StringLength(8000, MinimumLength = 1)]
    public required string Prompt { get; init; }

    /// <summary>
    /// All optional; null leaves each setting to AiAgentEndpoints.BuildRunOptions.
    /// </summary>
    public string? Model { get; init; }
    public decimal? Temperature { get; init; }
    public string? TaskType { get; init; }
    public int? MaxSteps { get; init; }
    public int? TimeoutSeconds { get; init; }

    /// <summary>Per-tool call presets for this run — same shape as <see cref="AgentRequest.ToolPresets"/>.</summary>
    [StringLength(2000)]
    public string? ToolPresets { get; init; }
}

/// <summary>One step of an agent run: who spoke, what was said, and the tool calls made.</summary>
public record AgentStepResponse
{
    public required string Role { get; init; }
    public required string Message { get; init; }
    public required IReadOnlyList<AgentToolCallResponse> ToolCalls { get; init; }
}

/// <summary>A single tool call made during a step, with its result and verification outcome.</summary>
public record AgentToolCallResponse
{
    public required string Tool { get; init; }
    public required string Arguments { get; init; }
    public required string Result { get; init; }
    public string? ExecutionStatus { get; init; }
    public string? Verification { get; init; }
    public string? VerificationStatus { get; init; }
}

/// <summary>Result of starting a run — the id to poll/stream with.</summary>
public record AgentRunStartResponse
{
    public required string RunId { get; init; }
}

/// <summary>
/// Slim row for the run-history list: outcome and timing, without the step history and the output (the snapshot
/// endpoint carries those for the run being inspected).
/// </summary>
public sealed record AgentRunSummaryResponse
{
    public required string RunId { get; init; }
    public required string Product { get; init; }

    /// <summary>"Running" | "Paused" | "Completed" | "Failed" | "Cancelled".</summary>
    public required string State { get; init; }

    /// <summary>
    /// Passed through from AgentRunSummary unchanged, with no time-zone conversion on the way.
    /// </summary>
    public required DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public required int StepCount { get; init; }
    public string? TerminalMetered { get; init; }
    public string? PauseReason { get; init; }
}

/// <summary>
/// The retained run history, newest first: every run currently in memory (running and finished), a bounded number
/// of completed ones — not lifetime stats and not durable across an app restart.
/// </summary>
public sealed record AgentRunListResponse
{
    public required IReadOnlyList<AgentRunSummaryResponse> Runs { get; init; }

    /// <summary>Completed runs kept for inspection — published here, not hardcoded in the client.</summary>
    public required int RetentionLimit { get; init; }
}

/// <summary>Result of the explicit "Stop all agents" button: how many in-flight runs were asked to stop.</summary>
public sealed record AgentRunStopAllResponse
{
    /// <summary>
    /// Counts the runs asked to stop, so zero is a normal answer when nothing is running.
    /// </summary>
    public required int StoppedRuns { get; init; }
}
