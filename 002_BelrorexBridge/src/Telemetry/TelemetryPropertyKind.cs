namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// The kinds of value a telemetry property may carry: bounded enum strings, numbers and flags only.
/// </summary>
public enum TelemetryPropertyKind
{
    /// <summary>A string from a fixed vocabulary.</summary>
    Enum,

    /// <summary>A (bucketed) count.</summary>
    Number,

    /// <summary>A flag.</summary>
    Bool,
}
