namespace Belrorex.Loft.Partners;

/// <summary>
/// Health state of a trading partner connection.
/// </summary>
public enum HealthStatus
{
    /// <summary>Messages are flowing normally.</summary>
    Healthy,

    /// <summary>Messages are flowing, but with elevated errors.</summary>
    Degraded,

    /// <summary>The partner is not delivering messages.</summary>
    Down,

    /// <summary>Not enough data to determine health.</summary>
    Unknown
}
