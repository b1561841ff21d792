namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>Display-ready agent info for the portal fleet dashboard.</summary>
public record AgentInfo(
    string     AgentId,
    string     Hostname,
    string     Os,
    string     BridgeVersion,
    int        ListenerCount,
    AgentStatus Status,
    DateTime   LastHeartbeat,
    DateTime   RegisteredAt);

/// <summary>High-level fleet health summary returned by the portal.</summary>
public record FleetSummary(
    int    TotalAgents,
    int    TotalInterfaces,
    int    AlertsLast24Hours,
    double OverallHealthPercentage,
    IReadOnlyDictionary<AgentStatus, int> AgentsByStatus);

/// <summary>
/// Derives a display status from raw heartbeat timing.
/// Status is computed at read time — no stored status field, avoiding stale data.
/// </summary>
public static class AgentStatusCalculator
{
    public static AgentStatus FromLastHeartbeat(DateTime lastHeartbeat, DateTime? now = null)
    {
        // lastHeartbeat must be UTC to match DateTime.UtcNow. A heartbeat later than now gives
        // negative elapsed time, which rates as Healthy.
        var elapsed = (now ?? DateTime.UtcNow) - lastHeartbeat;

        // The bounds are exclusive. At exactly 5 minutes the status is Warning, 14.9 is Warning,
        // 15 is Critical and 60 is Offline.
        return elapsed.TotalMinutes switch
        {
            < 5  => AgentStatus.Healthy,
            < 15 => AgentStatus.Warning,
            < 60 => AgentStatus.Critical,
            _    => AgentStatus.Offline
        };
    }
}
