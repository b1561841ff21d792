/*
 * Creates the SQLite schema for analytics aggregation: an interface table, hourly and daily
 * summary tables keyed by interface and time bucket, and a watermark table keyed by table name.
 * MigrateAsync runs the four creators in a fixed sequence on the connection handed to the
 * constructor, awaiting each before starting the next. Every statement uses IF NOT EXISTS, so
 * running it again on a database that already has these names leaves those tables and indexes,
 * including any differing columns, unchanged.
 */
using Microsoft.Data.Sqlite;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// Aggregation table migrations.
/// </summary>
public sealed class AnalyticsMigrationRunner
{
    /// <summary>
    /// Supplied by the caller and never opened or disposed here, so it must already be open before
    /// MigrateAsync runs.
    /// </summary>
    private readonly SqliteConnection _connection;

    public AnalyticsMigrationRunner(SqliteConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// The steps run outside any transaction; if one throws or ct is cancelled, tables created by
    /// earlier steps stay in place, and a rerun skips them.
    /// </summary>
    public async Task MigrateAsync(CancellationToken ct = default)
    {
        await CreateInterfacesTableAsync(ct);
        await CreateHourlySummaryTableAsync(ct);
        await CreateDailySummaryTableAsync(ct);
        await CreateWatermarkTableAsync(ct);
    }

    private async Task CreateInterfacesTableAsync(CancellationToken ct)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS analytics_interfaces (
                id TEXT NOT NULL PRIMARY KEY,
                name TEXT NOT NULL,
                org_id TEXT
            )";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task CreateHourlySummaryTableAsync(CancellationToken ct)
    {
        using var cmd = _connection.CreateCommand();
        // The composite key allows one row per interface and hour bucket; the counters default to
        // zero, while avg_processing_ms may be null.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS analytics_hourly_summary (
                interface_id TEXT NOT NULL,
                hour_bucket TEXT NOT NULL,
                messages_total INTEGER NOT NULL DEFAULT 0,
                messages_passed INTEGER NOT NULL DEFAULT 0,
                messages_failed INTEGER NOT NULL DEFAULT 0,
                messages_warned INTEGER NOT NULL DEFAULT 0,
                avg_processing_ms REAL,
                sample_count INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (interface_id, hour_bucket)
            )";
        await cmd.ExecuteNonQueryAsync(ct);

        // The same command object is reused by swapping CommandText, so each statement runs in its
        // own call.
        cmd.CommandText = @"
            CREATE INDEX IF NOT EXISTS idx_hourly_summary_bucket
            ON analytics_hourly_summary (hour_bucket)";
        await cmd.ExecuteNonQueryAsync(ct);

        cmd.CommandText = @"
            CREATE INDEX IF NOT EXISTS idx_hourly_summary_interface_bucket
            ON analytics_hourly_summary (interface_id, hour_bucket)";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task CreateDailySummaryTableAsync(CancellationToken ct)
    {
        using var cmd = _connection.CreateCommand();
        // Unlike the hourly table, this one also keeps minimum and maximum processing times for
        // each day.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS analytics_daily_summary (
                interface_id TEXT NOT NULL,
                day_bucket TEXT NOT NULL,
                messages_total INTEGER NOT NULL DEFAULT 0,
                messages_passed INTEGER NOT NULL DEFAULT 0,
                messages_failed INTEGER NOT NULL DEFAULT 0,
                messages_warned INTEGER NOT NULL DEFAULT 0,
                min_processing_ms REAL,
                max_processing_ms REAL,
                avg_processing_ms REAL,
                sample_count INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (interface_id, day_bucket)
            )";
        await cmd.ExecuteNonQueryAsync(ct);

        cmd.CommandText = @"
            CREATE INDEX IF NOT EXISTS idx_daily_summary_bucket
            ON analytics_daily_summary (day_bucket)";
        await cmd.ExecuteNonQueryAsync(ct);

        cmd.CommandText = @"
            CREATE INDEX IF NOT EXISTS idx_daily_summary_interface_bucket
            ON analytics_daily_summary (interface_id, day_bucket)";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task CreateWatermarkTableAsync(CancellationToken ct)
    {
        using var cmd = _connection.CreateCommand();
        // Keyed by table_name, so it holds at most one last_processed_bucket for each table.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS analytics_aggregation_watermark (
                table_name TEXT NOT NULL PRIMARY KEY,
                last_processed_bucket TEXT NOT NULL
            )";
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
