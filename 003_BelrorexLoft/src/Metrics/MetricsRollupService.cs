using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// Orchestrates metric rollups from minute → hourly → daily.
/// </summary>
public class MetricsRollupService : IMetricsRollupService
{
    /// <summary>
    /// The store is the only data source; this service only forwards the call and logs the count,
    /// leaving bucket selection to the store.
    /// </summary>
    private readonly SqliteLoftMetricsStore _store;
    private readonly ILogger<MetricsRollupService> _logger;

    public MetricsRollupService(SqliteLoftMetricsStore store, ILogger<MetricsRollupService> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Rolls up completed minute buckets into hourly summaries.
    /// </summary>
    public async Task RollupMinuteToHourlyAsync(CancellationToken ct)
    {
        // Any store exception propagates uncaught and skips the log line, so callers see the
        // failure directly.
        var rowsUpdated = await _store.RollupMinuteToHourlyAsync(ct);
        _logger.LogInformation("Rolled up minute→hourly: {Rows} hourly buckets updated", rowsUpdated);
    }

    /// <summary>
    /// Rolls up hourly summaries into daily summaries.
    /// </summary>
    public async Task RollupHourlyToDailyAsync(CancellationToken ct)
    {
        // This method does not run the minute→hourly step first, so callers must order the two
        // calls themselves.
        var rowsUpdated = await _store.RollupHourlyToDailyAsync(ct);
        _logger.LogInformation("Rolled up hourly→daily: {Rows} daily buckets updated", rowsUpdated);
    }

    /// <summary>
    /// Rolls up hourly flow metrics into daily flow metrics.
    /// </summary>
    public async Task RollupFlowHourlyToDailyAsync(CancellationToken ct)
    {
        // The logged count is whatever the store reports; this method does not check or adjust it.
        var rowsUpdated = await _store.RollupFlowHourlyToDailyAsync(ct);
        _logger.LogInformation("Rolled up flow hourly→daily: {Rows} daily flow buckets updated", rowsUpdated);
    }
}
