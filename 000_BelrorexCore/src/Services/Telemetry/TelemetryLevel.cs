namespace Belrorex.Core.Services.Telemetry;

/// <summary>
/// How much telemetry a user has agreed to share.
/// </summary>
public enum TelemetryLevel
{
    /// <summary>No telemetry.</summary>
    Off = 0,

    /// <summary>Anonymous health and error counts only.</summary>
    Basic,

    /// <summary>All telemetry, including product usage counters.</summary>
    Full,
}
