namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// Severity of a fleet alert, in increasing order (a minimum-severity filter keeps this level and above).
/// </summary>
public enum AlertSeverity
{
    /// <summary>Informational.</summary>
    Info,

    /// <summary>Needs attention.</summary>
    Warning,

    /// <summary>Needs action now.</summary>
    Critical,
}
