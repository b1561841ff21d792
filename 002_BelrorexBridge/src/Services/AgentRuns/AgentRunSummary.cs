/*
 * Brief view of one agent run: state, start and optional completion time, step count, metering
 * flag and optional pause reason.
 */
namespace Belrorex.Bridge.Services.AgentRuns;

public sealed record AgentRunSummary(
    string RunId,
    string Product,
    string State,
    DateTime StartedAt,
    DateTime? CompletedAt,
    int StepCount,
    bool TerminalMetered,
    string? PauseReason);
