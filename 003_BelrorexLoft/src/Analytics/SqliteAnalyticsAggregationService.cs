using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// Background service that fills the analytics_* tables that <see cref="SqliteAnalyticsQueryEngine"/>
/// reads. It creates them at start (<see cref="AnalyticsMigrationRunner"/>), then on every cycle folds
/// the metrics store's loft_hourly_metrics rows into analytics_hourly_summary, rolls those up into
/// analytics_daily_summary and lists the interfaces seen in analytics_interfaces. The watermark table
/// records the last bucket folded per summary table; each cycle starts again at that bucket, since it
/// may have been partial.
/// </summary>
public sealed class SqliteAnalyticsAggregationService : BackgroundService
{
    private const string HourlyTable = "analytics_hourly_summary";
    private const string DailyTable = "analytics_daily_summary";

    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly SqliteConnection _connection;
    private readonly ILogger<SqliteAnalyticsAggregationService> _logger;

    public SqliteAnalyticsAggregationService(
        SqliteConnection connection,
        ILogger<SqliteAnalyticsAggregationService> logger)
    {
        _connection = connection;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await new AnalyticsMigrationRunner(_connection).MigrateAsync(stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Analytics tables could not be created; aggregation will not run.");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await AggregateAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // The metrics tables may not exist yet; the next cycle tries again.
                _logger.LogWarning(ex, "Analytics aggregation cycle failed.");
            }

            try
            {
                await Task.Delay(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task AggregateAsync(CancellationToken ct)
    {
        using var transaction = _connection.BeginTransaction();

        // Hourly: failed messages are those processed without success.
        var hourFrom = await ReadWatermarkAsync(transaction, HourlyTable, ct);
        await RunAsync(transaction, """
            INSERT OR REPLACE INTO analytics_hourly_summary
                (interface_id, hour_bucket, messages_total, messages_passed, messages_failed,
                 messages_warned, avg_processing_ms, sample_count)
            SELECT interface_id, hour_bucket,
                   SUM(messages_processed), SUM(successes), SUM(messages_processed) - SUM(successes),
                   0, NULL, SUM(messages_processed)
            FROM loft_hourly_metrics
            WHERE hour_bucket >= @from
            GROUP BY interface_id, hour_bucket
            """, ct, ("@from", hourFrom));
        await WriteWatermarkAsync(transaction, HourlyTable,
            "SELECT MAX(hour_bucket) FROM loft_hourly_metrics", ct);

        // Daily: rolled up from the hourly summary; the day key is the first 10 characters.
        var dayFrom = await ReadWatermarkAsync(transaction, DailyTable, ct);
        await RunAsync(transaction, """
            INSERT OR REPLACE INTO analytics_daily_summary
                (interface_id, day_bucket, messages_total, messages_passed, messages_failed,
                 messages_warned, min_processing_ms, max_processing_ms, avg_processing_ms, sample_count)
            SELECT interface_id, substr(hour_bucket, 1, 10),
                   SUM(messages_total), SUM(messages_passed), SUM(messages_failed), SUM(messages_warned),
                   MIN(avg_processing_ms), MAX(avg_processing_ms), AVG(avg_processing_ms), SUM(sample_count)
            FROM analytics_hourly_summary
            WHERE substr(hour_bucket, 1, 10) >= @from
            GROUP BY interface_id, substr(hour_bucket, 1, 10)
            """, ct, ("@from", dayFrom));
        await WriteWatermarkAsync(transaction, DailyTable,
            "SELECT MAX(day_bucket) FROM analytics_daily_summary", ct);

        // Interfaces are named by their id until something gives them another name.
        await RunAsync(transaction, """
            INSERT OR IGNORE INTO analytics_interfaces (id, name)
            SELECT DISTINCT interface_id, interface_id FROM analytics_hourly_summary WHERE interface_id <> ''
            """, ct);

        transaction.Commit();
        _logger.LogDebug("Analytics summaries aggregated from hour {HourFrom} and day {DayFrom}.", hourFrom, dayFrom);
    }

    /// <summary>
    /// An empty watermark means nothing was folded yet, and compares below every bucket.
    /// </summary>
    private async Task<string> ReadWatermarkAsync(SqliteTransaction transaction, string table, CancellationToken ct)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT last_processed_bucket FROM analytics_aggregation_watermark WHERE table_name = @table";
        cmd.Parameters.AddWithValue("@table", table);
        return await cmd.ExecuteScalarAsync(ct) as string ?? string.Empty;
    }

    private async Task WriteWatermarkAsync(SqliteTransaction transaction, string table, string maxBucketSql, CancellationToken ct)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $"""
            INSERT OR REPLACE INTO analytics_aggregation_watermark (table_name, last_processed_bucket)
            SELECT @table, latest FROM (SELECT ({maxBucketSql}) AS latest) WHERE latest IS NOT NULL
            """;
        cmd.Parameters.AddWithValue("@table", table);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task RunAsync(SqliteTransaction transaction, string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
