/*
 * Stores message-processing counters in SQLite. A batch adds to a single running-totals row and to
 * per-interface hourly buckets inside one transaction, while the single-row inserts add into
 * minute or hour buckets. The rollups rebuild hourly rows from minute rows and daily rows from
 * hourly rows by summing them and replacing what is there. Reads and purges compare bucket text
 * against a cutoff written in the same zero-padded form, so text order matches time order. Each
 * public method here except Dispose runs its work through the RunLocked helpers, which serialize
 * use of the one shared connection.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Evidence;
using Belrorex.Loft.Flow;
using Belrorex.Loft.Provenance;

namespace Belrorex.Loft.Metrics;

public partial class SqliteLoftMetricsStore : IAcceptanceMetricsStore, ILoftMetricsStore, IAlertHistorySink, IDisposable, IFlowMetricsStore, IChangeMarkerStore
{
    /// <summary>
    /// Column order must match the SELECT that feeds this reader. Unknown category or cost-basis
    /// text maps to Other or CostBasis.Unknown instead of throwing, so rows written with newer
    /// enum names still load.
    /// </summary>
    private static LoftCatch MapCatch(DbDataReader reader)
    {
        // AlertDidNotFire reads any nonzero integer as true and a NULL column as null rather than
        // false, which mirrors the three-way encoding produced by BoolToDbValue.
        return new LoftCatch
        {
            CatchId = reader.GetString(0),
            Timestamp = ReadInstant(reader.GetString(1)),
            Category = Enum.TryParse(reader.GetString(2), out CatchCategory category) ? category : CatchCategory.Other,
            Severity = reader.GetString(3),
            FilePath = reader.IsDBNull(4) ? null : reader.GetString(4),
            MessageType = reader.IsDBNull(5) ? null : reader.GetString(5),
            SendingApplication = reader.IsDBNull(6) ? null : reader.GetString(6),
            ErrorCount = reader.GetInt32(7),
            WarningCount = reader.GetInt32(8),
            EstimatedCostCents = reader.GetInt64(9),
            RootCause = reader.IsDBNull(10) ? null : reader.GetString(10),
            IncumbentPath = reader.IsDBNull(11) ? null : reader.GetString(11),
            AlertDidNotFire = reader.IsDBNull(12) ? null : reader.GetInt64(12) != 0,
            RealWorldDiscoveredAt = reader.IsDBNull(13) ? null : ReadInstant(reader.GetString(13)),
            CostBasis = reader.IsDBNull(14) ? CostBasis.Unknown
                : Enum.TryParse(reader.GetString(14), out CostBasis basis) ? basis : CostBasis.Unknown,
            LaborBasisCents = reader.IsDBNull(15) ? null : reader.GetInt64(15),
            LaborLoadedRateCents = reader.IsDBNull(16) ? null : reader.GetInt64(16),
            LaborTicketHours = reader.IsDBNull(17) ? null : reader.GetDouble(17),
            LaborTraceHours = reader.IsDBNull(18) ? null : reader.GetDouble(18)
        };
    }

    /// <summary>
    /// Encodes a nullable flag for storage: null becomes DBNull so the column is NULL, true becomes
    /// 1 and false becomes 0.
    /// </summary>
    private static object BoolToDbValue(bool? value)
    {
        if (!value.HasValue)
        {
            return DBNull.Value;
        }

        return value.Value ? 1 : 0;
    }

    /// <summary>
    /// Parses text written with the "O" format. RoundtripKind keeps a trailing Z as
    /// DateTimeKind.Utc instead of shifting the value to local time.
    /// </summary>
    private static DateTime ReadInstant(string value)
        => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    public Task WriteBatchAsync(IReadOnlyList<MetricRecord> batch, CancellationToken ct)
    {
        return RunLockedAsync(async () =>
                {
                    // An empty batch returns before a transaction is opened, so neither
                    // last_message_at nor any bucket changes.
                    if (batch.Count == 0)
                    {
                        return;
                    }

                    // The totals row and the hourly buckets are updated under one transaction, so
                    // a failure in any statement rolls back all of them together.
                    using var transaction = _connection.BeginTransaction();
                    try
                    {
                        var successes = 0;
                        var totalErrors = 0;
                        var totalMessages = batch.Count;

                        // A successful record counts 1 toward successes, while an error record
                        // adds its ErrorCount, not 1. For example, three records (one success,
                        // plus two errors with ErrorCount 2 and 5) give processed 3, successes 1
                        // and errors 7.
                        foreach (var record in batch)
                        {
                            if (!record.IsError)
                            {
                                successes++;
                            }
                            else
                            {
                                totalErrors += record.ErrorCount;
                            }
                        }

                        using (var cmd = _connection.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            // The counters live in the single row with id = 1 and are incremented,
                            // so totals accumulate across batches. If that row is absent, the
                            // UPDATE matches nothing and raises no error.
                            cmd.CommandText = @"
                    UPDATE loft_metrics SET
                        total_processed = total_processed + @totalMessages,
                        total_successes = total_successes + @totalSuccesses,
                        total_errors = total_errors + @totalErrors,
                        last_message_at = @now
                    WHERE id = 1";
                            cmd.Parameters.AddWithValue("@totalMessages", totalMessages);
                            cmd.Parameters.AddWithValue("@totalSuccesses", successes);
                            cmd.Parameters.AddWithValue("@totalErrors", totalErrors);
                            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                            await cmd.ExecuteNonQueryAsync(ct);
                        }

                        // last_error_at moves only when the summed ErrorCount is positive. A batch
                        // whose error records all carry ErrorCount 0 leaves it unchanged.
                        if (totalErrors > 0)
                        {
                            using var cmd = _connection.CreateCommand();
                            cmd.Transaction = transaction;
                            cmd.CommandText = "UPDATE loft_metrics SET last_error_at = @now WHERE id = 1";
                            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                            await cmd.ExecuteNonQueryAsync(ct);
                        }

                        // The hour key comes from the current UTC clock, not from any field of the
                        // record, so records land in the hour in which they are written. Because
                        // UtcNow is read per record, a batch written across an hour boundary can
                        // split into two groups. A null InterfaceId maps to "", the same key that
                        // UpsertHourlyBucketAsync writes.
                        var grouped = batch.GroupBy(r => (
                            Hour: DateTime.UtcNow.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture),
                            InterfaceId: r.InterfaceId ?? ""
                        ));

                        foreach (var group in grouped)
                        {
                            var bucketSuccesses = group.Count(r => !r.IsError);
                            var bucketErrors = group.Where(r => r.IsError).Sum(r => r.ErrorCount);
                            var bucketTotal = group.Count();

                            using var cmd = _connection.CreateCommand();
                            cmd.Transaction = transaction;
                            // The conflict target is the (hour_bucket, interface_id) pair, so an
                            // existing bucket receives these counts added to its own rather than
                            // replaced.
                            cmd.CommandText = @"
                    INSERT INTO loft_hourly_metrics (hour_bucket, interface_id, messages_processed, errors, successes)
                    VALUES (@bucket, @interfaceId, @msgs, @errs, @succs)
                    ON CONFLICT(hour_bucket, interface_id) DO UPDATE SET
                        messages_processed = messages_processed + @msgs,
                        errors = errors + @errs,
                        successes = successes + @succs";
                            cmd.Parameters.AddWithValue("@bucket", group.Key.Hour);
                            cmd.Parameters.AddWithValue("@interfaceId", group.Key.InterfaceId);
                            cmd.Parameters.AddWithValue("@msgs", bucketTotal);
                            cmd.Parameters.AddWithValue("@errs", bucketErrors);
                            cmd.Parameters.AddWithValue("@succs", bucketSuccesses);
                            await cmd.ExecuteNonQueryAsync(ct);
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
    });
    }

    public void InsertMinuteMetric(DateTime timestamp, string interfaceId,
        int messagesProcessed, int errors, int successes)
    {
        RunLocked(() =>
        {
            // Formats the timestamp as given, with no conversion to UTC, so the caller's clock
            // determines the bucket. A time of 14:37:52 goes into minute bucket "... 14:37".
            var minuteBucket = timestamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO loft_minute_metrics (minute_bucket, interface_id, messages_processed, errors, successes)
            VALUES (@bucket, @interfaceId, @msgs, @errs, @succs)
            ON CONFLICT(minute_bucket, interface_id) DO UPDATE SET
                messages_processed = messages_processed + @msgs,
                errors = errors + @errs,
                successes = successes + @succs";
            cmd.Parameters.AddWithValue("@bucket", minuteBucket);
            cmd.Parameters.AddWithValue("@interfaceId", interfaceId);
            cmd.Parameters.AddWithValue("@msgs", messagesProcessed);
            cmd.Parameters.AddWithValue("@errs", errors);
            cmd.Parameters.AddWithValue("@succs", successes);
            cmd.ExecuteNonQuery();
        });
    }

    public void InsertHourlyMetricWithInterface(DateTime timestamp, string interfaceId,
        int messagesProcessed, int errors, int successes)
    {
        RunLocked(() =>
        {
            // The literal ":00" in the format drops the minutes, so 14:37 and 14:05 both add into
            // the "... 14:00" bucket for that interface.
            var hourBucket = timestamp.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture);
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO loft_hourly_metrics (hour_bucket, interface_id, messages_processed, errors, successes)
            VALUES (@bucket, @interfaceId, @msgs, @errs, @succs)
            ON CONFLICT(hour_bucket, interface_id) DO UPDATE SET
                messages_processed = messages_processed + @msgs,
                errors = errors + @errs,
                successes = successes + @succs";
            cmd.Parameters.AddWithValue("@bucket", hourBucket);
            cmd.Parameters.AddWithValue("@interfaceId", interfaceId);
            cmd.Parameters.AddWithValue("@msgs", messagesProcessed);
            cmd.Parameters.AddWithValue("@errs", errors);
            cmd.Parameters.AddWithValue("@succs", successes);
            cmd.ExecuteNonQuery();
        });
    }

    public Task<int> RollupMinuteToHourlyAsync(CancellationToken ct)
    {
        return RunLockedAsync(async () =>
        {
            using var cmd = _connection.CreateCommand();
            // substr(..., 1, 13) keeps "yyyy-MM-dd HH" and appends ":00" to match the hourly
            // bucket form. INSERT OR REPLACE overwrites each hourly row that has minute data with
            // sums over the whole minute table. Counts added to that hour directly, for example by
            // WriteBatchAsync, are therefore replaced, not added to. Hours with no minute rows
            // stay untouched, and a repeated run yields the same totals while the minute rows
            // remain. The result is the count that ExecuteNonQuery reports.
            cmd.CommandText = @"
            INSERT OR REPLACE INTO loft_hourly_metrics (hour_bucket, interface_id, messages_processed, errors, successes)
            SELECT
                substr(minute_bucket, 1, 13) || ':00' AS hour_bucket,
                interface_id,
                SUM(messages_processed),
                SUM(errors),
                SUM(successes)
            FROM loft_minute_metrics
            GROUP BY substr(minute_bucket, 1, 13) || ':00', interface_id";
            return await cmd.ExecuteNonQueryAsync(ct);
        });
    }

    public Task<int> RollupHourlyToDailyAsync(CancellationToken ct)
    {
        return RunLockedAsync(async () =>
        {
            using var cmd = _connection.CreateCommand();
            // substr(..., 1, 10) keeps "yyyy-MM-dd", which is the daily bucket form. As with the
            // minute rollup, each day found in the hourly table is fully replaced by the sum of
            // its hourly rows.
            cmd.CommandText = @"
            INSERT OR REPLACE INTO loft_daily_metrics (day_bucket, interface_id, messages_processed, errors, successes)
            SELECT
                substr(hour_bucket, 1, 10) AS day_bucket,
                interface_id,
                SUM(messages_processed),
                SUM(errors),
                SUM(successes)
            FROM loft_hourly_metrics
            GROUP BY substr(hour_bucket, 1, 10), interface_id";
            return await cmd.ExecuteNonQueryAsync(ct);
        });
    }

    public Task<IReadOnlyList<InterfaceHourlyBucket>> GetHourlyMetricsWithInterfaceAsync(TimeSpan since)
    {
        return RunLockedAsync<IReadOnlyList<InterfaceHourlyBucket>>(async () =>
        {
            // The cutoff is truncated to the hour, so the bucket containing now minus since is
            // included. At 14:37 with since set to 3 hours, the cutoff is "... 11:00" and the
            // 11:00 bucket is returned.
            var cutoff = (DateTime.UtcNow - since).ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture);
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
            SELECT hour_bucket, interface_id, messages_processed, errors, successes
            FROM loft_hourly_metrics
            WHERE hour_bucket >= @cutoff
            ORDER BY hour_bucket ASC";
            cmd.Parameters.AddWithValue("@cutoff", cutoff);

            var buckets = new List<InterfaceHourlyBucket>();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                buckets.Add(new InterfaceHourlyBucket
                {
                    Hour = DateTime.Parse(reader.GetString(0)),
                    InterfaceId = reader.GetString(1),
                    MessagesProcessed = reader.GetInt64(2),
                    Errors = reader.GetInt64(3),
                    Successes = reader.GetInt64(4)
                });
            }

            // The list is handed out behind a read-only wrapper, so callers cannot add or remove
            // buckets.
            return buckets.AsReadOnly();
        });
    }

    public List<InterfaceDailyBucket> GetDailyMetrics(TimeSpan since)
    {
        return RunLocked(() =>
        {
            // The cutoff is a plain date, so the whole day containing now minus since is included
            // by the >= text comparison.
            var cutoff = (DateTime.UtcNow - since).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
            SELECT day_bucket, interface_id, messages_processed, errors, successes
            FROM loft_daily_metrics
            WHERE day_bucket >= @cutoff
            ORDER BY day_bucket ASC";
            cmd.Parameters.AddWithValue("@cutoff", cutoff);

            var buckets = new List<InterfaceDailyBucket>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                buckets.Add(new InterfaceDailyBucket
                {
                    Day = DateTime.Parse(reader.GetString(0)),
                    InterfaceId = reader.GetString(1),
                    MessagesProcessed = reader.GetInt64(2),
                    Errors = reader.GetInt64(3),
                    Successes = reader.GetInt64(4)
                });
            }
            return buckets;
        });
    }

    public List<string> GetIndexNames()
    {
        return RunLocked(() =>
        {
            using var cmd = _connection.CreateCommand();
            // Reads the index names from SQLite's schema table. The name filter leaves out the
            // automatic sqlite_autoindex_ entries.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='index' AND name LIKE 'idx_%'";
            var indexes = new List<string>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                indexes.Add(reader.GetString(0));
            }
            return indexes;
        });
    }

    public Task<int> PurgeOlderThanAsync(string tableName, string timestampColumn,
        DateTime cutoff, CancellationToken ct)
    {
        return RunLockedAsync(async () =>
        {
            // Each table maps to the only column it may be purged by. A name outside this map, or
            // a mismatched pair such as loft_alerts with hour_bucket, throws before any SQL is
            // built.
            var allowedTables = new Dictionary<string, string>
            {
                ["loft_minute_metrics"] = "minute_bucket",
                ["loft_hourly_metrics"] = "hour_bucket",
                ["loft_daily_metrics"] = "day_bucket",
                ["loft_alerts"] = "timestamp",
                ["loft_flow_hourly"] = "hour_bucket",
                ["loft_flow_daily"] = "day_bucket",
                ["loft_acceptance_hourly"] = "hour_bucket",
                ["loft_acceptance_reason_hourly"] = "hour_bucket"
            };

            if (!allowedTables.TryGetValue(tableName, out var expectedColumn) || expectedColumn != timestampColumn)
            {
                throw new ArgumentException($"Invalid table/column combination: {tableName}.{timestampColumn}");
            }

            using var cmd = _connection.CreateCommand();
            // tableName and timestampColumn are validated against the allowlist above
            // and cannot contain user input — parameterization is not applicable for DDL/DML identifiers.
            cmd.CommandText = $"DELETE FROM {tableName} WHERE {timestampColumn} < @cutoff";
            // Bucket columns hold canonical-form text ('yyyy-MM-dd HH:00' /
            // 'yyyy-MM-dd HH:mm' / 'yyyy-MM-dd'), so the cutoff literal is written
            // in the same form to keep the ordinal text comparison correct.
            cmd.Parameters.AddWithValue("@cutoff", RetentionCutoffLiteral(timestampColumn, cutoff));
            // Returns the number of rows deleted. A cutoff of 14:37 on hour_bucket becomes "...
            // 14:00", so buckets before 14:00 are deleted and the 14:00 bucket is kept.
            return await cmd.ExecuteNonQueryAsync(ct);
        });
    }

    /// <summary>
    /// Derives the retention cutoff literal from the COLUMN it is compared
    /// against, in that column's canonical bucket form (ordinal text
    /// comparison holds only within one canonical form). Columns without a
    /// canonical bucket form (loft_alerts.timestamp — an ISO instant) keep
    /// the instant form, which is correct for them.
    /// </summary>
    private static string RetentionCutoffLiteral(string timestampColumn, DateTime cutoff)
        => timestampColumn switch
        {
            "minute_bucket" => cutoff.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            "hour_bucket" => cutoff.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture),
            "day_bucket" => cutoff.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => cutoff.ToString("O")
        };

    /// <summary>
    /// Adds counts to the hourly row whose interface_id is '', the same key WriteBatchAsync uses
    /// for records without an interface. It takes no lock and sets no transaction itself.
    /// </summary>
    private async Task UpsertHourlyBucketAsync(DateTime timestamp, int messagesProcessed,
        int errors, int successes)
    {
        var hourBucket = timestamp.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture);

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO loft_hourly_metrics (hour_bucket, interface_id, messages_processed, errors, successes)
            VALUES (@bucket, '', @msgs, @errs, @succs)
            ON CONFLICT(hour_bucket, interface_id) DO UPDATE SET
                messages_processed = messages_processed + @msgs,
                errors = errors + @errs,
                successes = successes + @succs";
        cmd.Parameters.AddWithValue("@bucket", hourBucket);
        cmd.Parameters.AddWithValue("@msgs", messagesProcessed);
        cmd.Parameters.AddWithValue("@errs", errors);
        cmd.Parameters.AddWithValue("@succs", successes);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The lock is released in finally, so an exception thrown by the action still frees it for the
    /// next caller.
    /// </summary>
    private async Task RunLockedAsync(Func<Task> action)
    {
        await _connectionLock.WaitAsync();
        try
        {
            await action();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Same as the void variant, but passes the action's result back out once the lock is released.
    /// </summary>
    private async Task<T> RunLockedAsync<T>(Func<Task<T>> action)
    {
        await _connectionLock.WaitAsync();
        try
        {
            return await action();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// The synchronous variants block the calling thread with Wait on the same lock, so sync and
    /// async callers exclude each other.
    /// </summary>
    private void RunLocked(Action action)
    {
        _connectionLock.Wait();
        try
        {
            action();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    private T RunLocked<T>(Func<T> action)
    {
        _connectionLock.Wait();
        try
        {
            return action();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// The _disposed flag turns a second call into a no-op. Dispose takes no lock, so it does not
    /// wait for work already in progress on the connection.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _connection.Close();
            _connection.Dispose();
            _connectionLock.Dispose();
            _disposed = true;
        }
    }

    // ---- flow aggregation -----------------------------------

    public Task RecordFlowAsync(FlowKey key, DateTime observedAtUtc, int errorCount)
    {
        return RunLockedAsync(async () =>
        {
            // Negative error counts are clamped to 0. A success is recorded only when there are no
            // errors. For example, errorCount -3 gives errs 0 and succs 1, and errorCount 4 gives
            // errs 4 and succs 0. Each call counts as exactly one message.
            var errs = Math.Max(0, errorCount);
            var succs = errs > 0 ? 0 : (errs == 0 ? 1 : 0);
            var hour = HourBucket(observedAtUtc);
            var instant = observedAtUtc.ToString("O");

            using (var cmd = _connection.CreateCommand())
            {
                // The conflict target is the hour together with all four flow-key fields, so each
                // distinct key keeps its own hourly counters.
                cmd.CommandText = @"
                INSERT INTO loft_flow_hourly
                    (hour_bucket, interface_id, source, standard, message_class, messages_processed, errors, successes)
                VALUES (@bucket, @interfaceId, @source, @standard, @messageClass, @msgs, @errs, @succs)
                ON CONFLICT(hour_bucket, interface_id, source, standard, message_class) DO UPDATE SET
                    messages_processed = messages_processed + @msgs,
                    errors = errors + @errs,
                    successes = successes + @succs";
                BindKey(cmd, key);
                cmd.Parameters.AddWithValue("@bucket", hour);
                cmd.Parameters.AddWithValue("@msgs", 1);
                cmd.Parameters.AddWithValue("@errs", errs);
                cmd.Parameters.AddWithValue("@succs", succs);
                await cmd.ExecuteNonQueryAsync();
            }

            using (var cmd = _connection.CreateCommand())
            {
                // MIN and MAX compare the "O"-formatted text, which follows time order when the
                // stored strings share one form. An observation older than first_seen_at lowers
                // first_seen_at and leaves last_seen_at as it is, so out-of-order arrivals do not
                // move last_seen_at backwards.
                cmd.CommandText = @"
                INSERT INTO loft_flow_last_seen
                    (interface_id, source, standard, message_class, first_seen_at, last_seen_at, total_observed)
                VALUES (@interfaceId, @source, @standard, @messageClass, @now, @now, @msgs)
                ON CONFLICT(interface_id, source, standard, message_class) DO UPDATE SET
                    last_seen_at = MAX(last_seen_at, @now),
                    first_seen_at = MIN(first_seen_at, @now),
                    total_observed = total_observed + @msgs";
                BindKey(cmd, key);
                cmd.Parameters.AddWithValue("@now", instant);
                cmd.Parameters.AddWithValue("@msgs", 1);
                await cmd.ExecuteNonQueryAsync();
            }
        });
    }

    /// <summary>Hour buckets for one flow key since <paramref name="since"/> back.</summary>
    public Task<IReadOnlyList<FlowHourlyBucket>> GetFlowHourlyAsync(FlowKey key, TimeSpan since)
    {
        // Rows are matched on all four key fields plus the cutoff. Each returned bucket carries
        // the key passed in rather than one read from the row.
        return RunLockedAsync<IReadOnlyList<FlowHourlyBucket>>(async () =>
        {
            var cutoff = HourBucket(DateTime.UtcNow - since);
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
            SELECT hour_bucket, messages_processed, errors, successes
            FROM loft_flow_hourly
            WHERE interface_id = @interfaceId AND source = @source
              AND standard = @standard AND message_class = @messageClass
              AND hour_bucket >= @cutoff
            ORDER BY hour_bucket ASC";
            BindKey(cmd, key);
            cmd.Parameters.AddWithValue("@cutoff", cutoff);

            var buckets = new List<FlowHourlyBucket>();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                buckets.Add(new FlowHourlyBucket
                {
                    Key = key,
                    Hour = ReadHourBucket(reader.GetString(0)),
                    MessagesProcessed = reader.GetInt64(1),
                    Errors = reader.GetInt64(2),
                    Successes = reader.GetInt64(3)
                });
            }

            return buckets.AsReadOnly();
        });
    }
}
