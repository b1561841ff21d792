using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Aggregates raw usage events into daily rollups, preserving device_id, and deletes raw events
/// older than 7 days. Runs hourly in a background loop.
/// </summary>
public sealed class DailyAggregationService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(7);
    private readonly UsageMeteringDb _db;
    private readonly IDeviceIdentityProvider _device;
    private readonly ILogger<DailyAggregationService> _logger;

    /// <summary>
    /// Initializes the aggregation service.
    /// </summary>
    public DailyAggregationService(
        UsageMeteringDb db,
        IDeviceIdentityProvider device,
        ILogger<DailyAggregationService> logger)
    {
        _db = db;
        _device = device;
        _logger = logger;
    }

    /// <summary>
    /// Executes the aggregation loop: runs immediately, then every <see cref="Interval"/>.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Run immediately on startup, then hourly
        await RunAggregationAsync();

        // The first pass runs before the timer starts, so startup does not wait an hour. Stopping
        // ends the wait, but a pass already in progress has no token and finishes.
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            await RunAggregationAsync();
        }
    }

    internal async Task RunAggregationAsync()
    {
        try
        {
            // Rows are tagged with the persisted installation id, which stays the same across
            // runs.
            var deviceId = await _device.GetDeviceIdAsync();
            await using var connection = await _db.OpenConnectionAsync();

            // Aggregate the raw events into daily rows per event type.
            await using (var aggregateCmd = connection.CreateCommand())
            {
                // Each run re-sums every raw event still in usage_events, not just those added
                // since the last run. Aggregation runs before pruning so events about to age out
                // are summed one last time.
                aggregateCmd.CommandText = """
                INSERT OR REPLACE INTO usage_daily_aggregates (date, event_type, total_count, metadata_summary, device_id)
                SELECT
                    date(timestamp) as date,
                    event_type,
                    SUM(count) as total_count,
                    NULL as metadata_summary,
                    @deviceId
                FROM usage_events
                GROUP BY date(timestamp), event_type
                """;
                aggregateCmd.Parameters.AddWithValue("@deviceId", deviceId);
                var aggregated = await aggregateCmd.ExecuteNonQueryAsync();
                if (aggregated > 0)
                    _logger.LogDebug("Aggregated usage events into {Count} daily rows", aggregated);
            }

            // Prune raw events older than retention period
            var cutoff = DateTime.UtcNow.Date.Subtract(RetentionPeriod).ToString("O");
            // The cutoff is an ISO 8601 "O" string compared as text. The ordering holds only while
            // stored timestamps use the same format.
            await using (var aggregateCmd = connection.CreateCommand())
            {
                aggregateCmd.CommandText = "DELETE FROM usage_events WHERE timestamp < @cutoff";
                aggregateCmd.Parameters.AddWithValue("@cutoff", cutoff);
                var deleted = await aggregateCmd.ExecuteNonQueryAsync();
                if (deleted > 0)
                    _logger.LogDebug("Pruned {Count} raw usage events older than 7 days", deleted);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so the loop keeps running and retries next hour.
            _logger.LogWarning(ex, "Usage aggregation failed — will retry next cycle");
        }
    }
}
