namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// Request payload for agent registration with Flock.
/// </summary>
public record RegisterAgentRequest(
    string? Hostname,
    string? Os,
    string? DotNetVersion,
    string? BridgeVersion,
    int ListenerCount,
    string? ApiKey);

/// <summary>
/// Result of agent registration.
/// </summary>
public record AgentRegistration(
    string AgentId,
    int ConfigVersion,
    int SyncIntervalSeconds);

/// <summary>
/// Heartbeat payload sent to Flock.
/// </summary>
public record HeartbeatPayload(
    string AgentId,
    string? Version,
    int ListenerCount,
    AgentStatus Status,
    long UptimeSeconds);

/// <summary>
/// Response from Flock heartbeat.
/// </summary>
public record HeartbeatResponse(
    bool Acknowledged,
    IReadOnlyList<string>? PendingCommandIds = null);
