/*
 * Reads summary figures from the SQLite connection held in _connection. GetMetricsAsyncImpl loads
 * the single running-totals row, and GetFlowSeriesCensusAsyncImpl counts tracked flow series per
 * standard, then adds the row counts of the hourly and daily tables.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Flow;
using Belrorex.Loft.Provenance;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// SQLite-backed implementation of ILoftMetricsStore.
/// </summary>
public partial class SqliteLoftMetricsStore : IAcceptanceMetricsStore, ILoftMetricsStore, IAlertHistorySink, IDisposable, IFlowMetricsStore, IChangeMarkerStore
{
    private async Task<LoftMetrics> GetMetricsAsyncImpl()
    {
        using var cmd = _connection.CreateCommand();
        
        cmd.CommandText = @"
            SELECT total_processed, total_errors, total_successes, started_at, last_message_at, last_error_at
            FROM loft_metrics
            WHERE id = 1";

        using var reader = await cmd.ExecuteReaderAsync();
        // Only the row with id 1 is read; columns 4 and 5 may be NULL, but started_at is read
        // without a null check.
        if (await reader.ReadAsync())
        {
            return new LoftMetrics
            {
                TotalMessagesProcessed = reader.GetInt64(0),
                TotalErrors = reader.GetInt64(1),
                TotalSuccesses = reader.GetInt64(2),
                StartedAt = ReadInstant(reader.GetString(3)),
                LastMessageAt = reader.IsDBNull(4) ? null : ReadInstant(reader.GetString(4)),
                LastErrorAt = reader.IsDBNull(5) ? null : ReadInstant(reader.GetString(5))
            };
        }

        // When no totals row exists yet, the result carries only the current UTC time as
        // StartedAt.
        return new LoftMetrics { StartedAt = DateTime.UtcNow };
    }

    private async Task<FlowSeriesCensus> GetFlowSeriesCensusAsyncImpl(int seriesBudget)
    {
        var byStandard = new Dictionary<string, int>(StringComparer.Ordinal);
        var total = 0;
        var overflow = 0;

        using (var cmd = _connection.CreateCommand())
        {
            cmd.CommandText = @"
                SELECT standard, COUNT(*), SUM(CASE WHEN message_class = @overflow THEN 1 ELSE 0 END)
                FROM loft_flow_last_seen
                GROUP BY standard
                ORDER BY COUNT(*) DESC";
            cmd.Parameters.AddWithValue("@overflow", "other");

            using var reader = await cmd.ExecuteReaderAsync();
            // GROUP BY gives one row per standard. For example, A with 3 series (one "other") and
            // B with 2 gives {A:3, B:2}, total 5 and overflow 1.
            while (await reader.ReadAsync())
            {
                var count = reader.GetInt32(1);
                byStandard[reader.GetString(0)] = count;
                total += count;
                overflow += reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
            }
        }

        var census = new FlowSeriesCensus
        {
            SeriesCount = total,
            SeriesBudget = seriesBudget,
            SeriesByStandard = byStandard,
            OverflowSeriesCount = overflow
        };
        // The `with` expression builds a new census that adds the row counts of the two rollup
        // tables.
        return census with
        {
            HourlyRowCount = await CountRowsAsync("loft_flow_hourly"),
            DailyRowCount = await CountRowsAsync("loft_flow_daily")
        };
    }
}
