namespace Belrorex.Loft.Intelligence.Admin;

/// <summary>
/// Monitors data quality metrics for the intelligence pipeline itself.
/// </summary>
public interface IDataQualityMonitor
{
    /// <summary>
    /// Gets current data quality metrics for the intelligence pipeline.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Current data quality metrics including profiles, coverage gaps, freshness.</returns>
    Task<DataQualityMetrics> GetMetricsAsync(CancellationToken ct = default);

    /// <summary>
    /// Records a telemetry batch sent or received for quality tracking.
    /// </summary>
    /// <param name="record">The batch quality record.</param>
    /// <param name="ct">Cancellation token.</param>
    Task RecordBatchAsync(TelemetryBatchQualityRecord record, CancellationToken ct = default);

    /// <summary>
    /// Checks for any PHI leakage in the telemetry pipeline.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if PHI is detected.</returns>
    Task<bool> CheckPhiLeakageAsync(CancellationToken ct = default);
}
