using System.Globalization;
using Microsoft.Data.Sqlite;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Alerts.Investigation;
using Belrorex.Loft.Provenance;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// The store's state and its acceptance series: pending dispatches, hourly outcome rollups,
/// reason census and per-series last-seen markers (tables <c>loft_acceptance_*</c>). Hour buckets
/// use the canonical <c>yyyy-MM-dd HH:00</c> form shared with the other hourly tables.
/// </summary>
public partial class SqliteLoftMetricsStore
{
    private readonly SqliteConnection _connection;
    private readonly IAlertCaseService? _alertCaseService;
    private readonly AcceptanceReasonCodes _acceptanceReasonCodes;
    private readonly AcceptanceRules _acceptanceRules;
    private readonly ChangeProvenanceRules _changeRules;
    private readonly VersionTokenPolicy _versionTokens;
    private bool _disposed;

    private static string AcceptanceHour(DateTime instant)
        => instant.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture);

    private static DateTime ParseAcceptanceHour(string bucket)
        => DateTime.SpecifyKind(
            DateTime.ParseExact(bucket, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            DateTimeKind.Utc);

    private static void BindAcceptanceKey(SqliteCommand cmd, AcceptanceKey key)
    {
        cmd.Parameters.AddWithValue("@interfaceId", key.InterfaceId);
        cmd.Parameters.AddWithValue("@partner", key.Partner);
        cmd.Parameters.AddWithValue("@standard", key.Standard);
        cmd.Parameters.AddWithValue("@messageClass", key.MessageClass);
    }

    /// <summary>The hourly counter column an outcome adds to; a closed set, never caller text.</summary>
    private static string OutcomeColumn(AcceptanceOutcome outcome) => outcome switch
    {
        AcceptanceOutcome.Accepted => "accepted",
        AcceptanceOutcome.AcceptedWithWarning => "accepted_with_warning",
        AcceptanceOutcome.PartiallyAccepted => "partially_accepted",
        AcceptanceOutcome.Errored => "errored",
        AcceptanceOutcome.Rejected => "rejected",
        _ => "unclassified"
    };

    /// <summary>
    /// Adds one to <paramref name="column"/> of the key's hourly row for the hour of
    /// <paramref name="instant"/>, and folds a latency sample into the row when one is given.
    /// </summary>
    private async Task WriteAcceptanceRowAsync(AcceptanceKey key, DateTime instant, string column, TimeSpan? latency, SqliteTransaction transaction)
    {
        var latencyMs = latency is { } l ? Math.Max(0L, (long)l.TotalMilliseconds) : 0L;
        var samples = latency is null ? 0 : 1;
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        // column comes from OutcomeColumn or the fixed "dispatched"/"unacknowledged" names only.
        cmd.CommandText = $@"INSERT INTO loft_acceptance_hourly
            (hour_bucket, interface_id, partner, standard, message_class, {column}, ack_latency_count, ack_latency_total_ms, ack_latency_max_ms)
            VALUES (@hour, @interfaceId, @partner, @standard, @messageClass, 1, @samples, @latencyMs, @latencyMs)
            ON CONFLICT(hour_bucket, interface_id, partner, standard, message_class) DO UPDATE SET
                {column} = {column} + 1,
                ack_latency_count = ack_latency_count + @samples,
                ack_latency_total_ms = ack_latency_total_ms + @latencyMs,
                ack_latency_max_ms = MAX(ack_latency_max_ms, @latencyMs)";
        BindAcceptanceKey(cmd, key);
        cmd.Parameters.AddWithValue("@hour", AcceptanceHour(instant));
        cmd.Parameters.AddWithValue("@samples", samples);
        cmd.Parameters.AddWithValue("@latencyMs", latencyMs);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Counts one answer under its normalized reason code for the hour of <paramref name="instant"/>.</summary>
    private async Task WriteReasonRowAsync(AcceptanceKey key, DateTime instant, string? reasonCode, SqliteTransaction transaction)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = @"INSERT INTO loft_acceptance_reason_hourly
            (hour_bucket, interface_id, partner, standard, message_class, reason_code, count)
            VALUES (@hour, @interfaceId, @partner, @standard, @messageClass, @reason, 1)
            ON CONFLICT(hour_bucket, interface_id, partner, standard, message_class, reason_code)
            DO UPDATE SET count = count + 1";
        BindAcceptanceKey(cmd, key);
        cmd.Parameters.AddWithValue("@hour", AcceptanceHour(instant));
        cmd.Parameters.AddWithValue("@reason", _acceptanceReasonCodes.Normalize(reasonCode ?? string.Empty));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates the series row on first sight and moves its last-seen marker forward, adding
    /// <paramref name="count"/> to its lifetime total.
    /// </summary>
    private async Task TouchAcceptanceSeriesAsync(AcceptanceKey key, DateTime instant, int count, SqliteTransaction transaction)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = @"INSERT INTO loft_acceptance_series
            (interface_id, partner, standard, message_class, first_seen_at, last_seen_at, total_dispatched)
            VALUES (@interfaceId, @partner, @standard, @messageClass, @at, @at, @count)
            ON CONFLICT(interface_id, partner, standard, message_class) DO UPDATE SET
                last_seen_at = MAX(last_seen_at, @at),
                total_dispatched = total_dispatched + @count";
        BindAcceptanceKey(cmd, key);
        cmd.Parameters.AddWithValue("@at", instant.ToUniversalTime().ToString("O"));
        cmd.Parameters.AddWithValue("@count", count);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records a dispatch that awaits an answer. Refused (false) for an invalid key or identity,
    /// when the pending budget or the shared pending/receipt capacity is full, when a new series
    /// would pass the series budget, when the identity is already pending, or when it was answered
    /// recently (a receipt for it is still retained).
    /// </summary>
    public Task<bool> RecordDispatchAsync(AcceptanceKey key, string correlationId, DateTime dispatchedAtUtc, int pendingBudget)
        => RunLockedAsync(async () =>
        {
            if (!ValidAcceptanceKey(key) || !ValidAcceptanceIdentity(correlationId)) return false;
            await using var transaction = _connection.BeginTransaction();
            await PruneAcceptanceReceiptsAsync(transaction);
            await using (var count = _connection.CreateCommand())
            {
                count.Transaction = transaction;
                count.CommandText = "SELECT COUNT(*) FROM loft_acceptance_pending";
                if (Convert.ToInt64(await count.ExecuteScalarAsync(), CultureInfo.InvariantCulture) >= pendingBudget) return false;
            }
            if (!await HasAcceptanceReceiptCapacityAsync(transaction)) return false;
            if (await AcceptanceReceiptExistsAsync(key, AcceptanceReceiptKey(correlationId, null), transaction)) return false;
            if (!await EnsureAcceptanceSeriesAsync(key, dispatchedAtUtc, transaction)) return false;
            await using (var insert = _connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = @"INSERT INTO loft_acceptance_pending
                    (interface_id, correlation_id, partner, standard, message_class, dispatched_at)
                    VALUES (@interfaceId, @correlationId, @partner, @standard, @messageClass, @at)
                    ON CONFLICT DO NOTHING";
                BindAcceptanceKey(insert, key);
                insert.Parameters.AddWithValue("@correlationId", correlationId);
                insert.Parameters.AddWithValue("@at", dispatchedAtUtc.ToUniversalTime().ToString("O"));
                if (await insert.ExecuteNonQueryAsync() == 0) return false;
            }
            await WriteAcceptanceRowAsync(key, dispatchedAtUtc, "dispatched", null, transaction);
            await TouchAcceptanceSeriesAsync(key, dispatchedAtUtc, 0, transaction);
            transaction.Commit();
            return true;
        });

    /// <summary>
    /// Takes the one pending dispatch of <paramref name="correlationId"/> on the interface out of
    /// the pending set and returns it; null when none, or more than one, matches.
    /// </summary>
    public Task<AcceptancePending?> ResolvePendingAsync(string interfaceId, string correlationId)
        => RunLockedAsync(async () =>
        {
            await using var transaction = _connection.BeginTransaction();
            var found = new List<AcceptancePending>();
            await using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = @"SELECT partner, standard, message_class, dispatched_at FROM loft_acceptance_pending
                    WHERE interface_id = @interfaceId AND correlation_id = @correlationId LIMIT 2";
                cmd.Parameters.AddWithValue("@interfaceId", interfaceId);
                cmd.Parameters.AddWithValue("@correlationId", correlationId);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    found.Add(new AcceptancePending
                    {
                        Key = new AcceptanceKey(interfaceId, reader.GetString(0), reader.GetString(1), reader.GetString(2)),
                        CorrelationId = correlationId,
                        DispatchedAt = ReadInstant(reader.GetString(3))
                    });
            }
            if (found.Count != 1) return null;
            var pending = found[0];
            await using (var delete = _connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = @"DELETE FROM loft_acceptance_pending WHERE interface_id = @interfaceId
                    AND standard = @standard AND partner = @partner AND message_class = @messageClass
                    AND correlation_id = @correlationId";
                BindAcceptanceKey(delete, pending.Key);
                delete.Parameters.AddWithValue("@correlationId", correlationId);
                await delete.ExecuteNonQueryAsync();
            }
            transaction.Commit();
            return (AcceptancePending?)pending;
        });

    /// <summary>
    /// Records an answer only when it matches exactly one pending dispatch; true when it did.
    /// </summary>
    public async Task<bool> RecordPendingAnswerAsync(string interfaceId, string standard, string correlationId, DateTime observedAtUtc, AcceptanceOutcome outcome, string reasonCode, CancellationToken ct = default)
        => await RecordAcceptanceAnswerCoreAsync(
            new AcceptanceKey(interfaceId, AcceptanceKey.UnknownPartner, standard, AcceptanceKey.UnknownPartner),
            correlationId, null, observedAtUtc, outcome, reasonCode, allowUnmatched: false, ct) == AcceptanceRecordingResult.Matched;

    /// <summary>
    /// Records one answer directly into the key's bucket for <paramref name="dispatchHourUtc"/>;
    /// false for an invalid key or when a new series would pass the series budget.
    /// </summary>
    public Task<bool> RecordAcceptanceAsync(AcceptanceKey key, DateTime dispatchHourUtc, AcceptanceOutcome outcome, string reasonCode, TimeSpan? latency)
        => RunLockedAsync(async () =>
        {
            if (!ValidAcceptanceKey(key)) return false;
            await using var transaction = _connection.BeginTransaction();
            if (!await EnsureAcceptanceSeriesAsync(key, dispatchHourUtc, transaction)) return false;
            await WriteAcceptanceRowAsync(key, dispatchHourUtc, OutcomeColumn(outcome), latency, transaction);
            await WriteReasonRowAsync(key, dispatchHourUtc, reasonCode, transaction);
            await TouchAcceptanceSeriesAsync(key, dispatchHourUtc, 1, transaction);
            transaction.Commit();
            return true;
        });

    /// <summary>
    /// Moves every dispatch pending longer than <paramref name="deadline"/> into its dispatch
    /// hour's Unacknowledged count (reason "no-response") and drops it from the pending set.
    /// </summary>
    public Task<int> ExpirePendingAsync(TimeSpan deadline, DateTime nowUtc, CancellationToken ct = default)
        => RunLockedAsync(async () =>
        {
            await using var transaction = _connection.BeginTransaction();
            var cutoff = (nowUtc.ToUniversalTime() - deadline).ToString("O");
            var expired = new List<AcceptancePending>();
            await using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = @"SELECT interface_id, partner, standard, message_class, correlation_id, dispatched_at
                    FROM loft_acceptance_pending WHERE dispatched_at < @cutoff";
                cmd.Parameters.AddWithValue("@cutoff", cutoff);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                    expired.Add(new AcceptancePending
                    {
                        Key = new AcceptanceKey(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)),
                        CorrelationId = reader.GetString(4),
                        DispatchedAt = ReadInstant(reader.GetString(5))
                    });
            }
            foreach (var pending in expired)
            {
                ct.ThrowIfCancellationRequested();
                await WriteAcceptanceRowAsync(pending.Key, pending.DispatchedAt, "unacknowledged", null, transaction);
                await WriteReasonRowAsync(pending.Key, pending.DispatchedAt, AcceptanceReasonCodes.NoResponse, transaction);
            }
            // The same cutoff in the same transaction removes exactly the rows read above.
            await using (var delete = _connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM loft_acceptance_pending WHERE dispatched_at < @cutoff";
                delete.Parameters.AddWithValue("@cutoff", cutoff);
                await delete.ExecuteNonQueryAsync(ct);
            }
            transaction.Commit();
            return expired.Count;
        });

    /// <summary>The key's hourly buckets from <paramref name="fromHourUtc"/> on, oldest first.</summary>
    public Task<IReadOnlyList<AcceptanceHourlyBucket>> GetAcceptanceHourlyAsync(AcceptanceKey key, DateTime fromHourUtc)
        => RunLockedAsync<IReadOnlyList<AcceptanceHourlyBucket>>(async () =>
        {
            await using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"SELECT hour_bucket, dispatched, accepted, accepted_with_warning, partially_accepted,
                    errored, rejected, unclassified, unacknowledged, ack_latency_count, ack_latency_total_ms, ack_latency_max_ms
                FROM loft_acceptance_hourly
                WHERE interface_id = @interfaceId AND partner = @partner AND standard = @standard
                  AND message_class = @messageClass AND hour_bucket >= @from
                ORDER BY hour_bucket";
            BindAcceptanceKey(cmd, key);
            cmd.Parameters.AddWithValue("@from", AcceptanceHour(fromHourUtc));
            var buckets = new List<AcceptanceHourlyBucket>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                buckets.Add(new AcceptanceHourlyBucket
                {
                    Key = key,
                    Hour = ParseAcceptanceHour(reader.GetString(0)),
                    Dispatched = reader.GetInt64(1),
                    Accepted = reader.GetInt64(2),
                    AcceptedWithWarning = reader.GetInt64(3),
                    PartiallyAccepted = reader.GetInt64(4),
                    Errored = reader.GetInt64(5),
                    Rejected = reader.GetInt64(6),
                    Unclassified = reader.GetInt64(7),
                    Unacknowledged = reader.GetInt64(8),
                    AckLatencyCount = reader.GetInt64(9),
                    AckLatencyTotalMs = reader.GetInt64(10),
                    AckLatencyMaxMs = reader.GetInt64(11)
                });
            return buckets;
        });

    /// <summary>The key's reason census rows from <paramref name="fromHourUtc"/> on.</summary>
    public Task<IReadOnlyList<AcceptanceReasonCount>> GetAcceptanceReasonsAsync(AcceptanceKey key, DateTime fromHourUtc)
        => RunLockedAsync<IReadOnlyList<AcceptanceReasonCount>>(async () =>
        {
            await using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"SELECT hour_bucket, reason_code, count FROM loft_acceptance_reason_hourly
                WHERE interface_id = @interfaceId AND partner = @partner AND standard = @standard
                  AND message_class = @messageClass AND hour_bucket >= @from
                ORDER BY hour_bucket, reason_code";
            BindAcceptanceKey(cmd, key);
            cmd.Parameters.AddWithValue("@from", AcceptanceHour(fromHourUtc));
            var reasons = new List<AcceptanceReasonCount>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                reasons.Add(new AcceptanceReasonCount
                {
                    Key = key,
                    Hour = ParseAcceptanceHour(reader.GetString(0)),
                    ReasonCode = reader.GetString(1),
                    Count = reader.GetInt64(2)
                });
            return reasons;
        });

    /// <summary>Every known series, or those of one interface.</summary>
    public Task<IReadOnlyList<AcceptanceLastSeen>> GetAcceptanceSeriesAsync(string? interfaceId = null)
        => RunLockedAsync<IReadOnlyList<AcceptanceLastSeen>>(async () =>
        {
            await using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"SELECT interface_id, partner, standard, message_class, last_seen_at, total_dispatched
                FROM loft_acceptance_series
                WHERE @interfaceId IS NULL OR interface_id = @interfaceId
                ORDER BY interface_id, partner, standard, message_class";
            cmd.Parameters.AddWithValue("@interfaceId", (object?)interfaceId ?? DBNull.Value);
            var series = new List<AcceptanceLastSeen>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                series.Add(new AcceptanceLastSeen
                {
                    Key = new AcceptanceKey(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)),
                    LastSeenAt = ReadInstant(reader.GetString(4)),
                    TotalDispatched = reader.GetInt64(5)
                });
            return series;
        });

    public Task<long> GetPendingCountAsync()
        => RunLockedAsync(() => CountRowsAsync("loft_acceptance_pending"));

    /// <summary>Drops pending dispatches older than <paramref name="maxAge"/> without counting them.</summary>
    public Task<int> PurgeAcceptancePendingOlderThanAsync(TimeSpan maxAge, CancellationToken ct) => RunLockedAsync(async () =>
    {
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM loft_acceptance_pending WHERE dispatched_at < @cutoff";
        cmd.Parameters.AddWithValue("@cutoff", (DateTime.UtcNow - maxAge).ToString("O"));
        return await cmd.ExecuteNonQueryAsync(ct);
    });

    /// <summary>Drops every series not seen within <paramref name="maxAge"/>.</summary>
    public Task<int> PurgeAcceptanceSeriesOlderThanAsync(TimeSpan maxAge, CancellationToken ct) => RunLockedAsync(async () =>
    {
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM loft_acceptance_series WHERE last_seen_at < @cutoff";
        cmd.Parameters.AddWithValue("@cutoff", (DateTime.UtcNow - maxAge).ToString("O"));
        return await cmd.ExecuteNonQueryAsync(ct);
    });
}
