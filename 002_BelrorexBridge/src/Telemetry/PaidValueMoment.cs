namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Which kind of value a paid-value event records.
/// </summary>
public enum PaidValueMoment
{
    /// <summary>The first moment a paid capability delivers value.</summary>
    MomentOfValue,

    /// <summary>Repeated value that builds up over time.</summary>
    CompoundedValue,
}
