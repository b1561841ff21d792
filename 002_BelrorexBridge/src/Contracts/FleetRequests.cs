namespace Belrorex.Bridge.Contracts;

/// <summary>
/// An agent's report of a command it ran (POST /fleet/commands/{commandId}/result).
/// </summary>
/// <param name="AgentId">The reporting agent.</param>
/// <param name="Success">Whether the command succeeded.</param>
/// <param name="ErrorMessage">Why it failed, when it did.</param>
/// <param name="DurationMs">How long it ran.</param>
public sealed record CommandResultRequest(string AgentId, bool Success, string? ErrorMessage, int DurationMs);

/// <summary>
/// A dashboard's request to queue a command for an agent (POST /fleet/agents/{agentId}/commands).
/// </summary>
/// <param name="Command">The command to run.</param>
/// <param name="Reason">Why it is issued.</param>
public sealed record IssueCommandRequest(string Command, string? Reason);
