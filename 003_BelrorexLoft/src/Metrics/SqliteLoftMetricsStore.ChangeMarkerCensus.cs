/*
 * Takes a snapshot of stored change markers and acceptance data and reports it against configured
 * budgets. CountChangeMarkersAsync runs all of its reads inside one deferred transaction. It
 * combines helper counts, the marker total, markers grouped by kind and by side, the refused count
 * and one storage-counts row, then clamps budgets taken from the change rules. The acceptance
 * census groups series rows by standard and adds the row counts of four further tables. The
 * transaction is disposed without a commit.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Flow;
using Belrorex.Loft.Provenance;

namespace Belrorex.Loft.Metrics
{
    public partial class SqliteLoftMetricsStore : IAcceptanceMetricsStore, ILoftMetricsStore, IAlertHistorySink, IDisposable, IFlowMetricsStore, IChangeMarkerStore
    {
        public async Task<ChangeMarkerCensus> CountChangeMarkersAsync(
            int subjectBudget,
            CancellationToken ct = default)
        {
            // A deferred SQLite transaction takes its read lock at the first read, so the marker
            // total, the grouped counts and the storage counters all come from the same snapshot.
            using var tx = _connection.BeginTransaction(deferred: true);
            var subjectCount = await CountTrackedSubjectsAsync(ct, tx);
            var legacy = await ReadLegacyChangeCountsAsync(tx, ct);
            long markerCount;
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM loft_change_v2_markers";
                markerCount = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            }
            // Rows whose stored text does not parse as a ChangeSubjectKind name are left out
            // rather than failing the census, so the per-kind values can sum to less than
            // markerCount.
            var byKind = new Dictionary<ChangeSubjectKind, int>();
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT subject_kind, COUNT(*) FROM loft_change_v2_markers GROUP BY subject_kind";
                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                    if (Enum.TryParse<ChangeSubjectKind>(reader.GetString(0), out var kind))
                        byKind[kind] = reader.GetInt32(1);
            }
            // Side counts follow the same rule: values that do not parse as a ChangeSide are
            // dropped.
            var bySide = new Dictionary<ChangeSide, int>();
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT side, COUNT(*) FROM loft_change_v2_markers GROUP BY side";
                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                    if (Enum.TryParse<ChangeSide>(reader.GetString(0), out var side)) bySide[side] = reader.GetInt32(1);
            }
            int refused;
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM loft_change_v2_refused";
                refused = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            }
            // The command is reused for a single statement whose scalar subqueries return the
            // three cumulative counters, the pass and interval counts and the coverage floor as
            // one row; a NULL floor_at becomes a null CoverageFloorUtc.
            using var storageCmd = CoverageCommand(tx);
            storageCmd.CommandText =
                @"SELECT refusal_observations, refusal_overflow_observations, markers_pruned,
            (SELECT COUNT(*) FROM loft_change_v2_coverage_passes),
            (SELECT COUNT(*) FROM loft_change_v2_coverage_intervals),
            (SELECT floor_at FROM loft_change_v2_coverage_state WHERE singleton=1)
            FROM loft_change_v2_storage_counts WHERE singleton=1";
            using var storageReader = await storageCmd.ExecuteReaderAsync(ct);
            // The returned flag is not checked, so the census relies on the singleton row in
            // loft_change_v2_storage_counts existing; the column reads below assume the reader is
            // positioned on it.
            await storageReader.ReadAsync(ct);
            // Every budget is clamped to zero or more, and the caller's subject budget can only
            // lower the configured one: with a rule of 300, a request of 500 gives 300 and a
            // request of -5 gives 0.
            return new ChangeMarkerCensus
            {
                UnverifiedLegacyRows = legacy, SubjectCount = subjectCount,
                SubjectBudget = Math.Max(0, Math.Min(subjectBudget, _changeRules.SubjectBudget)),
                MarkerCount = markerCount, MarkersByKind = byKind, MarkersBySide = bySide,
                RefusedSubjectCount = refused, MarkerBudget = Math.Max(0, _changeRules.MarkerBudget),
                RefusedSubjectBudget = Math.Max(0, _changeRules.RefusedSubjectBudget),
                RefusalObservations = storageReader.GetInt64(0),
                RefusalOverflowObservations = storageReader.GetInt64(1),
                MarkersPruned = storageReader.GetInt64(2),
                CoveragePassCount = storageReader.GetInt64(3),
                CoverageIntervalCount = storageReader.GetInt64(4),
                CoverageFloorUtc = storageReader.IsDBNull(5) ? null : ParseCoverageTime(storageReader.GetString(5)),
                CoveragePassBudget = Math.Max(0, _changeRules.CoveragePassBudget),
                CoverageIntervalBudget = Math.Max(0, _changeRules.CoverageIntervalBudget),
                CoverageMaxGap = _changeRules.CoverageMaxGap
            };
        }

        /// <summary>
        /// Unlike the change census, these reads run without an explicit transaction or
        /// cancellation token, and the caller's series budget is passed through unclamped.
        /// </summary>
        async Task<AcceptanceSeriesCensus> IAcceptanceMetricsStore.GetAcceptanceCensusAsync(int seriesBudget)
        {
            var byStandard = new Dictionary<string, int>(StringComparer.Ordinal);
            var total = 0;
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = @"
                SELECT standard, COUNT(*)
                FROM loft_acceptance_series
                GROUP BY standard
                ORDER BY COUNT(*) DESC";
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Each group's count is added to total, so SeriesCount equals the sum over all
                    // standards; keys use ordinal comparison, so standards that differ only in
                    // case stay separate.
                    var rows = reader.GetInt32(1);
                    byStandard[reader.GetString(0)] = rows;
                    total += rows;
                }
            }
            // The four remaining counts are awaited one after another while the initializer runs,
            // each as its own query.
            return new AcceptanceSeriesCensus
            {
                SeriesCount = total,
                SeriesBudget = seriesBudget,
                SeriesByStandard = byStandard,
                PendingCount = await CountRowsAsync("loft_acceptance_pending"),
                HourlyRowCount = await CountRowsAsync("loft_acceptance_hourly"),
                ReasonRowCount = await CountRowsAsync("loft_acceptance_reason_hourly"),
                ReceiptCount = await CountRowsAsync("loft_acceptance_receipts"),
                ReceiptBudget = _acceptanceRules.ReceiptBudget
            };
        }
    }
}
