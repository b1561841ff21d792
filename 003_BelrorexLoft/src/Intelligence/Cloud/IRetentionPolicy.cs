namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Interface for enforcing data retention policies on server-side telemetry storage.
/// </summary>
public interface IRetentionPolicy
{
    /// <summary>
    /// Purges all telemetry records older than the retention period.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Number of records purged.</returns>
    Task<int> PurgeExpiredTelemetryAsync(CancellationToken ct = default);

    /// <summary>
    /// Purges all contribution log entries older than the retention period.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Number of records purged.</returns>
    Task<int> PurgeExpiredContributionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets the retention period for telemetry data.
    /// </summary>
    TimeSpan TelemetryRetentionPeriod { get; }
}
