namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// An agent's health, derived from the age of its last heartbeat (see <see cref="AgentStatusCalculator"/>).
/// </summary>
public enum AgentStatus
{
    /// <summary>Heartbeat within the last 5 minutes.</summary>
    Healthy,

    /// <summary>Heartbeat 5 to 15 minutes old.</summary>
    Warning,

    /// <summary>Heartbeat 15 to 60 minutes old.</summary>
    Critical,

    /// <summary>No heartbeat for an hour or more.</summary>
    Offline,
}
