namespace Belrorex.Loft.Metrics;

/// <summary>
/// Compacts metrics storage in tiers, where minute buckets become hourly after 24 hours and hourly
/// buckets become daily after 90 days. Each cutoff is relative to the time of the run, so a missed
/// run is caught up by the next one.
/// </summary>
public interface IMetricsRollupService
{
    /// <summary>
    /// Rolls up minute buckets older than 24h to hourly.
    /// </summary>
    Task RollupMinuteToHourlyAsync(CancellationToken ct);

    /// <summary>
    /// Rolls up hour buckets older than 90 days to daily.
    /// </summary>
    Task RollupHourlyToDailyAsync(CancellationToken ct);

    /// <summary>
    /// Rolls up per-flow hourly flow_metrics buckets older than 90 days (relative
    /// cutoff, same pattern as RollupHourlyToDailyAsync) into daily flow_metrics_daily
    /// buckets, then deletes the rolled-up source rows (strictly under the cutoff only).
    /// </summary>
    Task RollupFlowHourlyToDailyAsync(CancellationToken ct);
}
