namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Where today's usage of an event type stands against its daily cap.
/// </summary>
public enum CapLevel
{
    /// <summary>Below the warning threshold.</summary>
    Ok,

    /// <summary>At or above 80 % of the cap.</summary>
    Warning,

    /// <summary>At or above the cap.</summary>
    Capped,
}
