namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// Pre-computed daily statistics for a single agent.
/// </summary>
public record DailyAggregate(
    string AgentId,
    DateOnly Date,
    IReadOnlyDictionary<string, int> MessageCountsByType,
    IReadOnlyDictionary<string, int> ErrorCountsByCategory,
    IReadOnlyDictionary<string, int> AlertCountsBySeverity,
    IReadOnlyDictionary<string, double> ListenerUptimePercentages);

/// <summary>
/// A versioned fleet configuration envelope holding YAML content.
/// </summary>
public record FleetConfig(int ConfigVersion, string YamlContent);

/// <summary>
/// A remote action issued to an agent.
/// </summary>
public record RemoteCommand(string CommandId, string Command, string? Reason, DateTime IssuedAt);

/// <summary>
/// Execution result reported by the agent for a remote command.
/// </summary>
public record CommandResult(string CommandId, bool Success, string? ErrorMessage, int DurationMs);

/// <summary>
/// A fleet-level alert for an agent's interface.
/// </summary>
public record FleetAlert(
    string AgentId,
    string InterfaceName,
    string MessageType,
    string ErrorCategory,
    AlertSeverity Severity,
    DateTime AlertedAt,
    string AlertId);
