using Belrorex.Loft.Evidence;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// Interface for storing and retrieving Loft processing metrics.
/// </summary>
/// <remarks>
/// THREAD-SAFETY: Implementations SHOULD be thread-safe for concurrent access.
/// </remarks>
public interface ILoftMetricsStore : Belrorex.Loft.Alerts.IAlertHistorySink, IDisposable
{
    /// <summary>
    /// Record a successful file processing event.
    /// </summary>
    Task RecordSuccessAsync(string filePath, string? messageType = null);

    /// <summary>
    /// Record a file processing error.
    /// </summary>
    Task RecordErrorAsync(string filePath, int errorCount, string? messageType = null);

    /// <summary>
    /// Get current metrics summary.
    /// </summary>
    Task<LoftMetrics> GetMetricsAsync();

    /// <summary>
    /// Initialize the metrics store (create tables if needed).
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Get recent alert history for display.
    /// </summary>
    Task<IReadOnlyList<Belrorex.Loft.Alerts.LoftAlert>> GetRecentAlertsAsync(TimeSpan since, string? severity = null);

    /// <summary>
    /// Get count of alerts in a time period.
    /// </summary>
    Task<int> GetAlertCountAsync(TimeSpan since);

    /// <summary>
    /// Get hourly metrics for the specified time period, for one interface when interfaceId is given.
    /// </summary>
    Task<IReadOnlyList<HourlyMetricsBucket>> GetHourlyMetricsAsync(TimeSpan since, string? interfaceId = null);

    /// <summary>
    /// Persists an <see cref="LoftCatch"/> row. Called by Loft's processing path when a catch is
    /// assembled. Storage only -- delivery to a telemetry transport is the separate hub's concern.
    /// </summary>
    Task RecordCatchAsync(LoftCatch loftCatch);

    /// <summary>
    /// Loft-side observed-metrics read model (Prism's away-summary and anomalies
    /// views), <paramref name="category"/> omitted = all locally modeled classes. Adoption /
    /// Kit-parity consumers must NOT use this.
    /// </summary>
    Task<IReadOnlyList<LoftCatch>> GetRecentCatchesAsync(TimeSpan since, CatchCategory? category = null);

    /// <summary>
    /// Loads a single <see cref="LoftCatch"/> by ID; null if absent.
    /// </summary>
    Task<LoftCatch?> GetCatchAsync(string catchId);

    /// <summary>
    /// Patches `counterfactual_*` columns on an existing catch. Pass null to leave a
    /// field unchanged. Idempotent — repeated calls overwrite the same columns.
    /// </summary>
    Task<int> AnnotateCounterfactualAsync(
        string catchId,
        string? incumbentPath,
        bool? alertDidNotFire,
        DateTime? realWorldDiscoveredAt);
}
