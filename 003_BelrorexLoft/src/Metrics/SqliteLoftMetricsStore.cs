/*
 * Stores acceptance answers and change-coverage passes in one SQLite connection. Every public
 * method runs its work inside RunLockedAsync and a single transaction, so each call commits all of
 * its changes or, on an early return or an exception, leaves them uncommitted. An acceptance
 * answer is checked for valid identity and matched by correlation id against pending dispatches.
 * Receipts stop the same answer from being counted twice. Coverage is recorded as numbered passes:
 * BeginCoveragePassAsync returns an id, and CompleteCoveragePassAsync accepts only that id while
 * it is still the newest pass and marked in-progress.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Provenance;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// SQLite implementation of ILoftMetricsStore.
/// </summary>
public partial class SqliteLoftMetricsStore : IAcceptanceMetricsStore, ILoftMetricsStore, IAlertHistorySink, IDisposable, Belrorex.Loft.Flow.IFlowMetricsStore, IChangeMarkerStore
{
    /// <summary>
    /// Runs as one transaction, so a failure anywhere leaves the old pending table and its rows in
    /// place. It collects the primary-key columns of the pending table and rebuilds the table only
    /// when the key is exactly (interface_id, correlation_id).
    /// </summary>
    private async Task MigrateAcceptanceIdentityAsync()
    {
        // Version-1 acceptance tables are generation-bearing state. Migrate only the
        // demonstrably obsolete same-schema stream shape; any already-recognized primary
        // key survives ordinary, idempotent schema creation below.
        await using var transaction = _connection.BeginTransaction();
        var primary = new List<string>();
        await using var tableInfo = _connection.CreateCommand();
        tableInfo.Transaction = transaction; tableInfo.CommandText = "PRAGMA table_info(loft_acceptance_pending)";
        // Column 5 of table_info is the column's position in the primary key, and 0 means the
        // column is not part of the key; column 1 is the column name.
        await using (var reader = await tableInfo.ExecuteReaderAsync()) while (await reader.ReadAsync()) if (reader.GetInt32(5) > 0) primary.Add(reader.GetString(1));
        await using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // An empty list (table absent) or a key of any other shape skips the rebuild.
        if (primary.Count == 2 && primary.Contains("interface_id") && primary.Contains("correlation_id"))
        {
            // Renaming moves the old table's indexes with it, so dropping the renamed table frees
            // the dispatched_at index name before it is created again on the new table.
            command.CommandText = @"
                ALTER TABLE loft_acceptance_pending RENAME TO loft_acceptance_pending_legacy;
                CREATE TABLE loft_acceptance_pending (
                    interface_id TEXT NOT NULL, correlation_id TEXT NOT NULL, partner TEXT NOT NULL,
                    standard TEXT NOT NULL, message_class TEXT NOT NULL, dispatched_at TEXT NOT NULL,
                    PRIMARY KEY(interface_id, standard, partner, message_class, correlation_id));
                INSERT INTO loft_acceptance_pending
                    SELECT interface_id, correlation_id, partner, standard, message_class, dispatched_at
                    FROM loft_acceptance_pending_legacy;
                DROP TABLE loft_acceptance_pending_legacy;
                CREATE INDEX idx_acceptance_pending_dispatched_at ON loft_acceptance_pending(dispatched_at);";
            await command.ExecuteNonQueryAsync();
        }
        // Uses IF NOT EXISTS throughout, so it is safe to run on every start after the optional
        // rebuild.
        command.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_acceptance_receipts (
                interface_id TEXT NOT NULL, standard TEXT NOT NULL, partner TEXT NOT NULL,
                receipt_key TEXT NOT NULL, completed_at TEXT NOT NULL,
                PRIMARY KEY(interface_id, standard, partner, receipt_key));
            CREATE INDEX IF NOT EXISTS idx_acceptance_receipts_completed_at
                ON loft_acceptance_receipts(completed_at);
            CREATE INDEX IF NOT EXISTS idx_acceptance_receipts_identity
                ON loft_acceptance_receipts(interface_id, standard, receipt_key, partner);
            CREATE INDEX IF NOT EXISTS idx_acceptance_pending_identity
                ON loft_acceptance_pending(interface_id, standard, correlation_id, partner);";
        await command.ExecuteNonQueryAsync();
        transaction.Commit();
    }

    /// <summary>
    /// Each of the four key parts must be non-blank, at most 256 characters, and free of control
    /// characters; one bad part rejects the whole key.
    /// </summary>
    private static bool ValidAcceptanceKey(AcceptanceKey key)
        => new[] { key.InterfaceId, key.Partner, key.Standard, key.MessageClass }.All(
            s => !string.IsNullOrWhiteSpace(s) && s.Length <= 256 && !s.Any(char.IsControl));

    private static bool ValidAcceptanceIdentity(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= 1024 && !value.Any(char.IsControl);

    /// <summary>
    /// The prefix keeps the two id spaces apart, so a correlation id "abc" and an observation id
    /// "abc" hash to different 64-character uppercase hex keys. The correlation id wins whenever it
    /// is non-null.
    /// </summary>
    private static string AcceptanceReceiptKey(string? correlationId, string? observationId)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            correlationId is null ? "observation:" + observationId : "correlation:" + correlationId)));

    /// <summary>
    /// The cutoff is compared as text, which gives time order only because completed_at is also
    /// written with the "O" format on UTC times.
    /// </summary>
    private async Task PruneAcceptanceReceiptsAsync(SqliteTransaction transaction)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "DELETE FROM loft_acceptance_receipts WHERE completed_at < @cutoff";
        cmd.Parameters.AddWithValue("@cutoff", (DateTime.UtcNow - _acceptanceRules.ReceiptRetention).ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<bool> AcceptanceReceiptExistsAsync(AcceptanceKey key, string receiptKey, SqliteTransaction transaction)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        // The partner value 'unknown' works as a wildcard on either side: a receipt stored for
        // 'unknown' matches any observed partner, and an observed 'unknown' matches a receipt for
        // any partner. Message class plays no part in the match.
        cmd.CommandText = @"SELECT COUNT(*) FROM loft_acceptance_receipts
            WHERE interface_id = @interfaceId AND standard = @standard AND receipt_key = @receipt
              AND (partner = @partner OR partner = 'unknown' OR @partner = 'unknown')";
        BindAcceptanceKey(cmd, key);
        cmd.Parameters.AddWithValue("@receipt", receiptKey);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(), System.Globalization.CultureInfo.InvariantCulture) > 0;
    }

    private async Task WriteAcceptanceReceiptAsync(AcceptanceKey key, string receiptKey, SqliteTransaction transaction)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        // On conflict the existing row is kept, so a repeat write does not move its completed_at
        // forward.
        cmd.CommandText = @"INSERT INTO loft_acceptance_receipts
            (interface_id, standard, partner, receipt_key, completed_at)
            VALUES (@interfaceId, @standard, @partner, @receipt, @now)
            ON CONFLICT(interface_id, standard, partner, receipt_key) DO NOTHING";
        BindAcceptanceKey(cmd, key);
        cmd.Parameters.AddWithValue("@receipt", receiptKey);
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<bool> HasAcceptanceReceiptCapacityAsync(SqliteTransaction transaction)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        // Pending dispatches and receipts share one budget. For example, with ReceiptBudget 100, a
        // combined count of 99 has capacity and a count of 100 does not.
        cmd.CommandText = "SELECT (SELECT COUNT(*) FROM loft_acceptance_pending)\n            + (SELECT COUNT(*) FROM loft_acceptance_receipts)";
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(), System.Globalization.CultureInfo.InvariantCulture) < _acceptanceRules.ReceiptBudget;
    }

    /// <summary>
    /// Returns true when the series already exists. Otherwise it creates the series with a count
    /// argument of 0, unless the table already holds SeriesBudget series, in which case it returns
    /// false.
    /// </summary>
    private async Task<bool> EnsureAcceptanceSeriesAsync(AcceptanceKey key, DateTime instant, SqliteTransaction transaction)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = @"SELECT COUNT(*) FROM loft_acceptance_series WHERE interface_id = @interfaceId
            AND partner = @partner AND standard = @standard AND message_class = @messageClass";
        BindAcceptanceKey(cmd, key);
        if (Convert.ToInt64(await cmd.ExecuteScalarAsync(), System.Globalization.CultureInfo.InvariantCulture) > 0) return true;
        // Reuses the command with its bound parameters still attached; this query does not refer
        // to them.
        cmd.CommandText = "SELECT COUNT(*) FROM loft_acceptance_series";
        if (Convert.ToInt64(await cmd.ExecuteScalarAsync(), System.Globalization.CultureInfo.InvariantCulture) >= _acceptanceRules.SeriesBudget) return false;
        await TouchAcceptanceSeriesAsync(key, instant, 0, transaction);
        return true;
    }

    /// <summary>
    /// The public path always passes allowUnmatched true, so an answer with no pending dispatch is
    /// still recorded, as Unmatched.
    /// </summary>
    public Task<AcceptanceRecordingResult> RecordAnswerObservationAsync(
        AcceptanceKey observedKey,
        string? correlationId,
        string? observationId,
        DateTime observedAtUtc,
        AcceptanceOutcome outcome,
        string? reasonCode,
        CancellationToken ct = default)
        => RecordAcceptanceAnswerCoreAsync(observedKey, correlationId, observationId, observedAtUtc, outcome, reasonCode, allowUnmatched: true, ct);

    /// <summary>
    /// Steps in order: validate, prune, look up the pending dispatch, check for a prior receipt,
    /// check capacity, write the outcome, reason, series count and receipt, then remove the matched
    /// dispatch and commit.
    /// </summary>
    private Task<AcceptanceRecordingResult> RecordAcceptanceAnswerCoreAsync(
        AcceptanceKey observedKey,
        string? correlationId,
        string? observationId,
        DateTime observedAtUtc,
        AcceptanceOutcome outcome,
        string? reasonCode,
        bool allowUnmatched,
        CancellationToken ct) => RunLockedAsync(async () =>
        {
            ct.ThrowIfCancellationRequested();
            // The identity checked is the correlation id when present, else the observation id,
            // the same choice AcceptanceReceiptKey makes.
            if (!ValidAcceptanceKey(observedKey) || !ValidAcceptanceIdentity(correlationId ?? observationId)) return AcceptanceRecordingResult.InvalidIdentity;
            await using var transaction = _connection.BeginTransaction();
            // Pruning first means an answer whose receipt has expired is not reported as a
            // Duplicate.
            await PruneAcceptanceReceiptsAsync(transaction);
            var receiptKey = AcceptanceReceiptKey(correlationId, observationId);
            // Correlation owns dispatch identity. A reply may name only the peer; it
            // must not reactivate an expired, capacity-rejected, or never-sent peer.
            var candidates = new List<AcceptancePending>();
            // LIMIT 2 is enough to tell one match from several. The series key takes partner and
            // message class from the stored dispatch, so a reply naming partner 'unknown' is
            // credited to the partner it was sent to.
            if (correlationId is not null)
            {
                await using var cmd = _connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = @"SELECT partner, message_class, dispatched_at FROM loft_acceptance_pending
                WHERE interface_id = @interfaceId AND standard = @standard AND correlation_id = @correlationId
                  AND (partner = @partner OR partner = 'unknown' OR @partner = 'unknown') LIMIT 2";
                BindAcceptanceKey(cmd, observedKey);
                cmd.Parameters.AddWithValue("@correlationId", correlationId);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                    candidates.Add(new AcceptancePending { Key = new AcceptanceKey(observedKey.InterfaceId, reader.GetString(0), observedKey.Standard, reader.GetString(1)), CorrelationId = correlationId, DispatchedAt = ReadInstant(reader.GetString(2)) });
            }
            var priorReceipt = await AcceptanceReceiptExistsAsync(observedKey, receiptKey, transaction);
            // A pending dispatch together with a prior receipt for the same key is reported as
            // Ambiguous rather than as Matched or Duplicate.
            if (candidates.Count > 1 || (priorReceipt && candidates.Count > 0)) return AcceptanceRecordingResult.Ambiguous;
            if (priorReceipt) return AcceptanceRecordingResult.Duplicate;
            if (candidates.Count == 0 && !allowUnmatched) return AcceptanceRecordingResult.NoMatch;
            var pending = candidates.SingleOrDefault();
            var key = pending?.Key ?? observedKey;
            // A matched answer is filed under its dispatch time; an unmatched one is filed under
            // the time it was observed.
            var instant = pending?.DispatchedAt ?? observedAtUtc;
            // Capacity is checked only for unmatched answers: a match adds one receipt and deletes
            // one pending row, which leaves the shared budget count unchanged.
            if (pending is null && !await HasAcceptanceReceiptCapacityAsync(transaction))
                return AcceptanceRecordingResult.CapacityRejected;
            if (!await EnsureAcceptanceSeriesAsync(key, instant, transaction)) return AcceptanceRecordingResult.CapacityRejected;
            // The latency passed is observedAtUtc minus dispatch time for a match (10:00:05 minus
            // 10:00:00 gives 5 seconds) and null for an unmatched answer.
            await WriteAcceptanceRowAsync(key, instant, OutcomeColumn(outcome), pending is null ? null : observedAtUtc - pending.DispatchedAt, transaction);
            await WriteReasonRowAsync(key, instant, reasonCode, transaction);
            await TouchAcceptanceSeriesAsync(key, instant, 1, transaction);
            await WriteAcceptanceReceiptAsync(key, receiptKey, transaction);
            // Deleting the dispatch means a later answer with the same correlation id finds no
            // candidate but does find the receipt, and so returns Duplicate.
            if (pending is not null)
            {
                await using var cmd = _connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = @"DELETE FROM loft_acceptance_pending WHERE interface_id = @interfaceId
                AND standard = @standard AND partner = @partner AND message_class = @messageClass
                AND correlation_id = @correlationId";
                BindAcceptanceKey(cmd, key);
                // A pending row exists only when the correlation branch ran, so correlationId is
                // non-null here.
                cmd.Parameters.AddWithValue("@correlationId", correlationId!);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            // Cancellation is checked once more before commit; disposing an uncommitted
            // transaction rolls back every write above.
            ct.ThrowIfCancellationRequested();
            transaction.Commit();
            return pending is null ? AcceptanceRecordingResult.Unmatched : AcceptanceRecordingResult.Matched;
        });

    public Task<long> BeginCoveragePassAsync(DateTime atUtc, CancellationToken ct = default) => RunLockedAsync(async () =>
    {
        // Returns 0 for a non-UTC time or for any budget, retention or gap rule that is not
        // positive. A valid pass id is never 0, so callers can treat 0 as "not started".
        if (atUtc.Kind != DateTimeKind.Utc || _changeRules.CoveragePassBudget < 1 || _changeRules.CoverageIntervalBudget < 1 || _changeRules.CoverageRetention <= TimeSpan.Zero || _changeRules.CoverageMaxGap <= TimeSpan.Zero) return 0L;
        await using var tx = _connection.BeginTransaction(); await using var cmd = CoverageCommand(tx);
        cmd.CommandText = "SELECT MAX(observed_at) FROM loft_change_v2_coverage_passes";
        // Times must strictly increase: with the last pass at 10:00, a new pass at 10:00 returns
        // 0. On an empty table MAX yields no string, so the check is skipped.
        if (await cmd.ExecuteScalarAsync(ct) is string last && atUtc <= ParseCoverageTime(last)) return 0L;
        cmd.CommandText = "INSERT INTO loft_change_v2_coverage_passes(observed_at) VALUES(@at); SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@at", CoverageTime(atUtc));
        // Trimming runs in the same transaction, relative to the new pass time, before the commit.
        var id = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture); await TrimCoverageAsync(tx, atUtc, ct); ct.ThrowIfCancellationRequested(); tx.Commit(); return id;
    });

    public Task<bool> CompleteCoveragePassAsync(
        long passId, IReadOnlyList<ChangeObservation> readings, bool sourcesComplete, CancellationToken ct = default) =>
        RunLockedAsync(async () =>
        {
            await using var tx = _connection.BeginTransaction();
            await using var cmd = CoverageCommand(tx);
            cmd.CommandText = "SELECT pass_id, observed_at, reason FROM loft_change_v2_coverage_passes ORDER BY pass_id DESC LIMIT 1";
            DateTime at;
            // Returns false without changes when the id is not the newest pass or that pass has
            // already been finished.
            await using (var reader = await cmd.ExecuteReaderAsync(ct)) { if (!await reader.ReadAsync(ct) || reader.GetInt64(0) != passId || reader.GetString(2) != "in-progress") return false; at = ParseCoverageTime(reader.GetString(1)); }
            // Readings beyond SubjectBudget are ignored, and their presence alone marks the pass
            // incomplete. For example, with a budget of 3 and 5 readings, only 3 are checked and
            // the result is false.
            var complete = sourcesComplete && readings.Count <= Math.Max(0, _changeRules.SubjectBudget);
            var inventory = new Dictionary<string, List<string>>(StringComparer.Ordinal); var unique = new HashSet<string>(StringComparer.Ordinal);
            foreach (var observation in readings.Take(Math.Max(0, _changeRules.SubjectBudget)))
            {
                var subject = _versionTokens.NormalizeSubject(observation.Subject); var token = _versionTokens.Normalize(observation.RawVersion);
                // A reading is rejected if its subject or version does not normalize, if its time
                // differs from the pass time or is not UTC, or if either enum value is undefined.
                if (subject is null || token is null || observation.ObservedAtUtc != at || observation.ObservedAtUtc.Kind != DateTimeKind.Utc || !Enum.IsDefined(observation.Side) || !Enum.IsDefined(observation.Detection)) { complete = false; continue; }
                // The JSON array of interface, kind, subject id and side is the reading's
                // identity; a repeated identity marks the pass incomplete. A null interface id is
                // grouped under "".
                var interfaceId = subject.InterfaceId ?? ""; var canonical = JsonSerializer.Serialize(new[] { interfaceId, subject.Kind.ToString(), subject.SubjectId, observation.Side.ToString() }); if (!unique.Add(canonical)) { complete = false; continue; }
                if (!inventory.TryGetValue(interfaceId, out var items)) inventory[interfaceId] = items = [];
                items.Add(canonical);
                // The reading counts only if the current-state table already holds exactly this
                // version, version kind and side, observed at the pass time.
                await using var row = CoverageCommand(tx); row.CommandText = @"SELECT EXISTS(SELECT 1 FROM loft_change_v2_current
                WHERE interface_id=@interfaceId AND subject_kind=@kind AND subject_id=@subjectId
                AND version=@version AND version_kind=@versionKind AND side=@side AND observed_at=@at)";
                BindSubject(row, interfaceId, subject.Kind.ToString(), subject.SubjectId); row.Parameters.AddWithValue("@version", token.Value); row.Parameters.AddWithValue("@versionKind", token.Kind.ToString()); row.Parameters.AddWithValue("@side", observation.Side.ToString()); row.Parameters.AddWithValue("@at", CoverageTime(at));
                if (Convert.ToInt64(await row.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture) != 1) complete = false;
            }
            cmd.Parameters.Clear(); cmd.CommandText = "SELECT MAX(pass_id) FROM loft_change_v2_coverage_passes WHERE pass_id < @pass"; cmd.Parameters.AddWithValue("@pass", passId);
            // A first pass has no predecessor, so previousId becomes 0.
            var previous = await cmd.ExecuteScalarAsync(ct); var previousId = previous is DBNull || previous is null ? 0L : Convert.ToInt64(previous, System.Globalization.CultureInfo.InvariantCulture);
            // Intervals change only when the whole pass is complete. Sorting before hashing makes
            // each interface's digest independent of reading order.
            if (complete) foreach (var (scope, items) in inventory)
                {
                    items.Sort(StringComparer.Ordinal); var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(items))));
                    await using var row = CoverageCommand(tx);
                    // An interval is extended only when its inventory digest is unchanged, the
                    // previous pass last touched it, and its end lies within CoverageMaxGap. With
                    // a 1-hour gap and a pass at 12:00, an interval ending at 11:30 extends to
                    // 12:00, while one ending at 10:30 is left as it is.
                    row.CommandText = @"UPDATE loft_change_v2_coverage_intervals SET through_at=@at, last_pass_id=@pass
                    WHERE interface_id=@scope AND inventory_digest=@digest AND last_pass_id=@previous
                    AND through_at >= @oldest AND through_at < @at";
                    row.Parameters.AddWithValue("@at", CoverageTime(at)); row.Parameters.AddWithValue("@pass", passId); row.Parameters.AddWithValue("@scope", scope); row.Parameters.AddWithValue("@digest", digest); row.Parameters.AddWithValue("@previous", previousId);
                    // When the pass time is earlier than the gap, subtracting would fall below
                    // DateTime.MinValue and throw, so the lower bound is clamped to MinValue.
                    row.Parameters.AddWithValue("@oldest", CoverageTime(at.Ticks < _changeRules.CoverageMaxGap.Ticks ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc) : at - _changeRules.CoverageMaxGap));
                    // If no interval could be extended, a new one starts and ends at the pass
                    // time.
                    if (await row.ExecuteNonQueryAsync(ct) == 0)
                    {
                        row.CommandText = @"INSERT INTO loft_change_v2_coverage_intervals
                        (interface_id, started_at, through_at, inventory_digest, last_pass_id)
                        VALUES(@scope, @at, @at, @digest, @pass)";
                        await row.ExecuteNonQueryAsync(ct);
                    }
                }
            // The reason is "admission-incomplete" when the sources reported complete but readings
            // were rejected or over budget, and "source-incomplete" when the sources themselves
            // were incomplete.
            cmd.CommandText = "UPDATE loft_change_v2_coverage_passes SET complete=@complete, reason=@reason WHERE pass_id=@pass"; cmd.Parameters.AddWithValue("@complete", complete ? 1 : 0); cmd.Parameters.AddWithValue("@reason", complete ? "complete" : sourcesComplete ? "admission-incomplete" : "source-incomplete"); await cmd.ExecuteNonQueryAsync(ct);
            await TrimCoverageAsync(tx, at, ct); ct.ThrowIfCancellationRequested(); tx.Commit(); return complete;
        });

    public Task<bool> HasCoverageAsync(string? interfaceId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default) => RunLockedAsync(async () =>
    {
        // Opens a deferred transaction, so SQLite takes locks only as the read needs them.
        await using var tx = _connection.BeginTransaction(true); return await HasCoverageCoreAsync(interfaceId, fromUtc, toUtc, ct, tx, true);
    });
}
