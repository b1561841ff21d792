/*
 * Stores loop metrics, alert history and catch records in one SQLite connection that the
 * constructor opens, and answers whether an interface's change-provenance coverage spans a time
 * range. Public operations go through RunLockedAsync. The coverage helpers instead run on a
 * transaction the caller supplies. InitializeAsync has to run before the other operations: it sets
 * up the schema, seeds the single metrics row that the counter updates target, and then replays
 * stored alerts into the optional case service. Alerts are written to the table first and then
 * forwarded to that service.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Alerts.Investigation;
using Belrorex.Loft.Evidence;
using Belrorex.Loft.Flow;
using Belrorex.Loft.Provenance;

namespace Belrorex.Loft.Metrics;

public partial class SqliteLoftMetricsStore : IAcceptanceMetricsStore, ILoftMetricsStore, IAlertHistorySink, IDisposable, IFlowMetricsStore, IChangeMarkerStore
{
    /// <summary>
    /// A semaphore with one slot, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);

    /// <summary>
    /// Returns true only when every check passes: a usable identity and ordered UTC bounds, a range
    /// that starts after the trim floor, a complete latest pass near toUtc, a single interval for
    /// the interface spanning fromUtc through that pass, and (unless skipped) marker validation.
    /// For example, with toUtc 12:00, a latest complete pass at 11:50 and a 15-minute
    /// CoverageMaxGap, the gap check passes; a pass at 11:40 would fail it.
    /// </summary>
    private async Task<bool> HasCoverageCoreAsync(string interfaceId, DateTime fromUtc, DateTime toUtc, CancellationToken ct, SqliteTransaction tx, bool validateMarkers = true)
    {
        var id = _versionTokens.NormalizeIdentity(interfaceId);
        // Times are stored and compared as round-trip text, so only UTC values sort consistently;
        // Local or Unspecified kinds are rejected instead of being converted. A zero or negative
        // CoverageMaxGap turns coverage off entirely.
        if (id is null || fromUtc.Kind != DateTimeKind.Utc || toUtc.Kind != DateTimeKind.Utc || fromUtc>toUtc || _changeRules.CoverageMaxGap<=TimeSpan.Zero) return false;
        using var cmd = CoverageCommand(tx);
        cmd.CommandText = "SELECT floor_at FROM loft_change_v2_coverage_state WHERE singleton=1";
        // floor_at is the watermark that TrimCoverageAsync advances when it deletes old passes, so
        // a range starting at or before it can no longer be proven. A NULL floor is not a string
        // and skips this check.
        if (await cmd.ExecuteScalarAsync(ct) is string floor && fromUtc<=ParseCoverageTime(floor)) return false;
        // Only the newest pass at or before toUtc is considered, so an older complete pass cannot
        // make up for an incomplete latest one. UTC round-trip strings have fixed width, so ORDER
        // BY and <= on the text follow time order.
        cmd.CommandText = "SELECT observed_at, complete FROM loft_change_v2_coverage_passes WHERE observed_at<=@to ORDER BY observed_at DESC LIMIT 1"; cmd.Parameters.AddWithValue("@to",CoverageTime(toUtc));
        // The reader is disposed inside its own block so that it is closed before the same command
        // is executed again below.
        DateTime latest; using(var reader=await cmd.ExecuteReaderAsync(ct)){ if(!await reader.ReadAsync(ct)||reader.GetInt32(1)!=1) return false; latest=ParseCoverageTime(reader.GetString(0)); }
        if (toUtc-latest>_changeRules.CoverageMaxGap) return false;
        // One interval row must cover the whole span from fromUtc to the latest pass by itself;
        // adjacent rows are not joined. The @to parameter stays attached to the command but is not
        // used by this text.
        cmd.CommandText="SELECT EXISTS(SELECT 1 FROM loft_change_v2_coverage_intervals\r\n            WHERE interface_id=@id AND started_at<=@from AND through_at>=@latest)";
        cmd.Parameters.AddWithValue("@id",id); cmd.Parameters.AddWithValue("@from",CoverageTime(fromUtc)); cmd.Parameters.AddWithValue("@latest",CoverageTime(latest));
        if(Convert.ToInt64(await cmd.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)!=1L) return false;
        // When validateMarkers is false the interval check is final; otherwise the second element
        // of the marker query result decides.
        return !validateMarkers || (await QueryMarkersCoreAsync(id,fromUtc,toUtc,ct,tx)).Item2;
    }

    /// <summary>
    /// Trims coverage history both by age (CoverageRetention) and by row budgets, and moves the
    /// floor forward so that HasCoverageCoreAsync refuses ranges whose passes are gone.
    /// </summary>
    private async Task TrimCoverageAsync(SqliteTransaction tx, DateTime at, CancellationToken ct)
    {
        // Subtracting the retention from a time earlier than the retention itself would fall below
        // DateTime.MinValue and throw, so the cutoff is clamped to MinValue and nothing counts as
        // expired. For example, at 10 March with 30 days retention the cutoff is 8 February.
        using var cmd=CoverageCommand(tx); var cutoff=at.Ticks<_changeRules.CoverageRetention.Ticks?DateTime.SpecifyKind(DateTime.MinValue,DateTimeKind.Utc):at-_changeRules.CoverageRetention;
        // Finds the newest observed_at among passes that are older than the cutoff or outside the
        // newest @budget by pass_id. For example, with budget 3 and pass ids 1 to 5, ids 1 and 2
        // are candidates. A budget below 1 is raised to 1, so the newest pass always survives the
        // budget test.
        cmd.CommandText="SELECT MAX(observed_at) FROM loft_change_v2_coverage_passes WHERE observed_at < @cutoff\r\n            OR pass_id NOT IN (SELECT pass_id FROM loft_change_v2_coverage_passes ORDER BY pass_id DESC LIMIT @budget)"; cmd.Parameters.AddWithValue("@cutoff", CoverageTime(cutoff)); cmd.Parameters.AddWithValue("@budget", Math.Max(1,_changeRules.CoveragePassBudget));
        // The CASE only ever moves floor_at forward. The delete then removes every pass at or
        // before that time, including a kept pass with an equal or earlier timestamp. When no pass
        // qualifies, the MAX is NULL and nothing changes.
        if(await cmd.ExecuteScalarAsync(ct) is string keepFrom){cmd.CommandText="UPDATE loft_change_v2_coverage_state SET floor_at = CASE\r\n                WHEN floor_at IS NULL OR floor_at < @floor THEN @floor ELSE floor_at END WHERE singleton=1;\r\n                DELETE FROM loft_change_v2_coverage_passes WHERE observed_at<=@floor;";cmd.Parameters.AddWithValue("@floor",keepFrom);await cmd.ExecuteNonQueryAsync(ct);}
        // Intervals are trimmed on their own: those ending before the cutoff, and any beyond the
        // newest @intervals by through_at (rowid breaks ties). @cutoff is reused from the
        // parameters already on this command. Deleting intervals does not move the floor.
        cmd.CommandText="DELETE FROM loft_change_v2_coverage_intervals WHERE through_at < @cutoff\r\n            OR rowid NOT IN (SELECT rowid FROM loft_change_v2_coverage_intervals ORDER BY through_at DESC, rowid DESC LIMIT @intervals)"; cmd.Parameters.AddWithValue("@intervals", Math.Max(1,_changeRules.CoverageIntervalBudget));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Every coverage command is bound to the caller's transaction, so its reads see that
    /// transaction's uncommitted writes.
    /// </summary>
    private SqliteCommand CoverageCommand(SqliteTransaction tx){var c=_connection.CreateCommand(); c.Transaction=tx; return c;}
    /// <summary>
    /// The "O" format writes the DateTime kind into the text (a trailing Z for UTC), and
    /// ParseCoverageTime reads it back with RoundtripKind, so UTC values come back as UTC.
    /// </summary>
    private string CoverageTime(DateTime at)=>at.ToString("O",CultureInfo.InvariantCulture);
    private DateTime ParseCoverageTime(string at)=>DateTime.Parse(at,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind);

    /// <summary>
    /// The connection opens immediately; when rule and policy objects are omitted, default
    /// instances are used, while the case service may stay null.
    /// </summary>
    public SqliteLoftMetricsStore(string connectionString, IAlertCaseService? alertCaseService = null, AcceptanceReasonCodes? acceptanceReasonCodes = null, AcceptanceRules? acceptanceRules = null, ChangeProvenanceRules? changeRules = null, VersionTokenPolicy? versionTokens = null)
    {
        _connection = new SqliteConnection(connectionString);
        _connection.Open();
        _alertCaseService = alertCaseService;
        _acceptanceReasonCodes = acceptanceReasonCodes ?? new AcceptanceReasonCodes();
        _acceptanceRules = acceptanceRules ?? new AcceptanceRules();
        _changeRules = changeRules ?? new ChangeProvenanceRules();
        _versionTokens = versionTokens ?? new VersionTokenPolicy();
    }

    /// <summary>
    /// Acceptance identity is migrated before the column migrations, and indexes are created only
    /// after all columns exist. The metrics row is seeded last; RecordSuccessAsync and
    /// RecordErrorAsync update only id 1 and would change nothing without it.
    /// </summary>
    public async Task InitializeAsync()
    {
        await RunLockedAsync(async () =>
        {
            await SqliteLoftMetricsSchemaInitializer.ExecutePragmasAsync(_connection);
            await SqliteLoftMetricsSchemaInitializer.CreateTablesAsync(_connection);
            await MigrateAcceptanceIdentityAsync();
            await SqliteLoftMetricsSchemaInitializer.MigrateAddInterfaceIdAsync(_connection);
            await SqliteLoftMetricsSchemaInitializer.MigrateAddAlertDiscriminatorAsync(_connection);
            await SqliteLoftMetricsSchemaInitializer.MigrateAddCounterfactualColumnsAsync(_connection);
            await SqliteLoftMetricsSchemaInitializer.MigrateAddDollarizationBasisColumnsAsync(_connection);
            await SqliteLoftMetricsSchemaInitializer.CreateIndexesAsync(_connection);
            await SqliteLoftMetricsSchemaInitializer.SeedMetricsRowAsync(_connection);
        });
        if (_alertCaseService is not null)
        {
            // After the schema work, alerts from roughly the last ten years are read back and
            // passed to the case service one by one, on every initialization.
            var retained = await GetRecentAlertsAsync(TimeSpan.FromDays(3650));
            foreach (var alert in retained) await _alertCaseService.RecordAlertAsync(alert);
        }
    }

    // ─── Metrics ──────────────────────────────────────────────────────

    public Task RecordSuccessAsync(string filePath, string? messageType = null)
        => RunLockedAsync(async () =>
        {
            // A single timestamp feeds both the total row and the hourly bucket, so the two always
            // agree on the hour.
            var now = DateTime.UtcNow;
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
            UPDATE loft_metrics SET
                total_processed = total_processed + 1,
                total_successes = total_successes + 1,
                last_message_at = @now
            WHERE id = 1
            """;
            cmd.Parameters.AddWithValue("@now", now.ToString("O"));
            await cmd.ExecuteNonQueryAsync();

            // Update hourly bucket.
            await UpsertHourlyBucketAsync(now, 1, 0, 1);
        });

    /// <summary>
    /// processed grows by one per call whatever errorCount is, and last_error_at is stamped even
    /// when errorCount is zero.
    /// </summary>
    public Task RecordErrorAsync(string filePath, int errorCount, string? messageType = null)
        => RunLockedAsync(async () =>
        {
            var now = DateTime.UtcNow;
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
            UPDATE loft_metrics SET
                total_processed = total_processed + 1,
                total_errors = total_errors + @errorCount,
                last_message_at = @now,
                last_error_at = @now
            WHERE id = 1
            """;
            cmd.Parameters.AddWithValue("@errorCount", errorCount);
            cmd.Parameters.AddWithValue("@now", now.ToString("O"));
            await cmd.ExecuteNonQueryAsync();

            // The bucket arguments follow the same processed, errors, successes order as in
            // RecordSuccessAsync.
            await UpsertHourlyBucketAsync(now, 1, errorCount, 0);
        });

    public Task<LoftMetrics> GetMetricsAsync()
        => RunLockedAsync(async () =>
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT total_processed, total_errors, total_successes, last_message_at, last_error_at, started_at FROM loft_metrics WHERE id = 1";
            using var reader = await cmd.ExecuteReaderAsync();

            // Returns default metrics when the seeded row is absent, such as before
            // InitializeAsync.
            if (!await reader.ReadAsync())
                return new LoftMetrics();

            // The message and error times can be NULL until the first such event; started_at is
            // read as always present.
            return new LoftMetrics
            {
                TotalMessagesProcessed = reader.GetInt64(0),
                TotalErrors = reader.GetInt64(1),
                TotalSuccesses = reader.GetInt64(2),
                LastMessageAt = reader.IsDBNull(3) ? null : reader.GetDateTime(3),
                LastErrorAt = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                StartedAt = reader.GetDateTime(5),
            };
        });

    // ─── Alerts ───────────────────────────────────────────────────────

    public async Task RecordAlertAsync(LoftAlert alert)
    {
        // The insert runs under RunLockedAsync, and the case service is called only after that
        // completes, so an insert that throws also skips forwarding.
        await RunLockedAsync(async () =>
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
            INSERT INTO loft_alerts (timestamp, severity, file_path, message_type, summary, error_count, warning_count, details, alert_kind, interface_id, structured_details)
            VALUES (@timestamp, @severity, @filePath, @messageType, @summary, @errorCount, @warningCount, @details, @alertKind, @interfaceId, @structuredDetails)
            """;
            cmd.Parameters.AddWithValue("@timestamp", alert.Timestamp.ToString("O"));
            cmd.Parameters.AddWithValue("@severity", alert.Severity);
            cmd.Parameters.AddWithValue("@filePath", (object?)alert.FilePath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@messageType", (object?)alert.MessageType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@summary", alert.Summary);
            cmd.Parameters.AddWithValue("@errorCount", alert.ErrorCount);
            cmd.Parameters.AddWithValue("@warningCount", alert.WarningCount);
            // An empty Details collection is stored as NULL, not as an empty JSON value.
            var detailsJson = alert.Details.Count > 0 ? JsonSerializer.Serialize(alert.Details) : null;
            cmd.Parameters.AddWithValue("@details", (object?)detailsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@alertKind", (object?)alert.AlertKind ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@interfaceId", (object?)alert.InterfaceId ?? DBNull.Value);
            var structuredJson = alert.StructuredDetails is not null ? JsonSerializer.Serialize(alert.StructuredDetails) : null;
            cmd.Parameters.AddWithValue("@structuredDetails", (object?)structuredJson ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
        });
        if (_alertCaseService is not null) await _alertCaseService.RecordAlertAsync(alert);
    }

    /// <summary>
    /// The cutoff is compared with stored timestamps as text, so both must use the same "O" format
    /// and kind for the filter to be accurate.
    /// </summary>
    public Task<IReadOnlyList<LoftAlert>> GetRecentAlertsAsync(TimeSpan since, string? severity = null)
        => RunLockedAsync(async () =>
        {
            var cutoff = DateTime.UtcNow - since;
            using var cmd = _connection.CreateCommand();
            var sql = "SELECT timestamp, severity, file_path, message_type, summary, error_count, warning_count, details, alert_kind, interface_id, structured_details FROM loft_alerts WHERE timestamp >= @cutoff";
            // A null or empty severity means no filter.
            if (!string.IsNullOrEmpty(severity))
            {
                sql += " AND severity = @severity";
                cmd.Parameters.AddWithValue("@severity", severity);
            }
            sql += " ORDER BY timestamp DESC";
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("O"));

            var alerts = new List<LoftAlert>();
            using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
                alerts.Add(SqliteLoftAlertRowMapper.Map(reader));

            return (IReadOnlyList<LoftAlert>)alerts.AsReadOnly();
        });

    public Task<int> GetAlertCountAsync(TimeSpan since)
        => RunLockedAsync(async () =>
        {
            var cutoff = DateTime.UtcNow - since;
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM loft_alerts WHERE timestamp >= @cutoff";
            cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("O"));
            // SQLite returns COUNT as a 64-bit integer, which is narrowed to int here.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        });

    // ─── Hourly metrics ───────────────────────────────────────────────

    public Task<IReadOnlyList<HourlyMetricsBucket>> GetHourlyMetricsAsync(TimeSpan since, string? interfaceId = null)
        => RunLockedAsync(async () =>
        {
            var cutoff = DateTime.UtcNow - since;
            // The cutoff is truncated to the start of its hour, so the partial first bucket is
            // included. For example, since = 2h at 14:35 gives a cutoff of 12:35, formatted as
            // "…12:00".
            var cutoffStr = cutoff.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture);
            using var cmd = _connection.CreateCommand();
            // A null @interfaceId matches every row; rows are not summed across interfaces, so one
            // hour can appear more than once.
            cmd.CommandText = """
            SELECT hour_bucket, messages_processed, errors, successes
            FROM loft_hourly_metrics
            WHERE hour_bucket >= @cutoff AND (@interfaceId IS NULL OR interface_id = @interfaceId)
            ORDER BY hour_bucket ASC
            """;
            cmd.Parameters.AddWithValue("@cutoff", cutoffStr);
            cmd.Parameters.AddWithValue("@interfaceId", (object?)interfaceId ?? DBNull.Value);

            var buckets = new List<HourlyMetricsBucket>();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The bucket text is parsed with the current culture and no kind, so Hour comes
                // back as Unspecified.
                buckets.Add(new HourlyMetricsBucket
                {
                    Hour = DateTime.Parse(reader.GetString(0)),
                    MessagesProcessed = reader.GetInt64(1),
                    Errors = reader.GetInt64(2),
                    Successes = reader.GetInt64(3),
                });
            }
            return (IReadOnlyList<HourlyMetricsBucket>)buckets.AsReadOnly();
        });

    /// <summary>
    /// INSERT OR IGNORE skips a row that breaks a constraint, such as a repeated key, without an
    /// error, so the first stored version is kept.
    /// </summary>
    public Task RecordCatchAsync(LoftCatch loftCatch)
        => RunLockedAsync(async () =>
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
            INSERT OR IGNORE INTO loft_catches
                (catch_id, timestamp, category, severity, file_path, message_type,
                 sending_application, error_count, warning_count, estimated_cost_cents, root_cause,
                 incumbent_path, alert_did_not_fire, real_world_discovered_at,
                 cost_basis, labor_basis_cents, labor_loaded_rate_cents, labor_ticket_hours, labor_trace_hours)
            VALUES
                (@catchId, @timestamp, @category, @severity, @filePath, @messageType,
                 @sendingApp, @errorCount, @warningCount, @costCents, @rootCause,
                 @incumbentPath, @alertDidNotFire, @realWorldDiscoveredAt,
                 @costBasis, @laborBasisCents, @laborLoadedRateCents, @laborTicketHours, @laborTraceHours)
            """;
            cmd.Parameters.AddWithValue("@catchId", loftCatch.CatchId);
            cmd.Parameters.AddWithValue("@timestamp", loftCatch.Timestamp.ToString("O"));
            // Enums are stored by name; GetRecentCatchesAsync filters on the same ToString form.
            cmd.Parameters.AddWithValue("@category", loftCatch.Category.ToString());
            cmd.Parameters.AddWithValue("@severity", loftCatch.Severity);
            cmd.Parameters.AddWithValue("@filePath", (object?)loftCatch.FilePath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@messageType", (object?)loftCatch.MessageType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sendingApp", (object?)loftCatch.SendingApplication ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@errorCount", loftCatch.ErrorCount);
            cmd.Parameters.AddWithValue("@warningCount", loftCatch.WarningCount);
            cmd.Parameters.AddWithValue("@costCents", loftCatch.EstimatedCostCents);
            cmd.Parameters.AddWithValue("@rootCause", (object?)loftCatch.RootCause ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@incumbentPath", (object?)loftCatch.IncumbentPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@alertDidNotFire", BoolToDbValue(loftCatch.AlertDidNotFire));
            cmd.Parameters.AddWithValue("@realWorldDiscoveredAt", loftCatch.RealWorldDiscoveredAt?.ToString("O") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@costBasis", loftCatch.CostBasis.ToString());
            cmd.Parameters.AddWithValue("@laborBasisCents", loftCatch.LaborBasisCents ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@laborLoadedRateCents", loftCatch.LaborLoadedRateCents ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@laborTicketHours", loftCatch.LaborTicketHours ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@laborTraceHours", loftCatch.LaborTraceHours ?? (object)DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        });

    public Task<LoftCatch?> GetCatchAsync(string catchId)
        => RunLockedAsync(async () =>
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
            SELECT catch_id, timestamp, category, severity, file_path, message_type,
                   sending_application, error_count, warning_count, estimated_cost_cents, root_cause,
                   incumbent_path, alert_did_not_fire, real_world_discovered_at,
                   cost_basis, labor_basis_cents, labor_loaded_rate_cents, labor_ticket_hours, labor_trace_hours FROM loft_catches WHERE catch_id = @catchId
            """;
            cmd.Parameters.AddWithValue("@catchId", catchId);
            using var reader = await cmd.ExecuteReaderAsync();

            // A catchId with no matching row yields null.
            if (!await reader.ReadAsync())
                return null;

            return MapCatch(reader);
        });

    /// <summary>
    /// Overwrites all three counterfactual fields at once, so a null argument clears its column.
    /// Returns the number of rows changed, which is 0 for an unknown catchId.
    /// </summary>
    public Task<int> AnnotateCounterfactualAsync(string catchId, string? incumbentPath, bool? alertDidNotFire, DateTime? realWorldDiscoveredAt)
        => RunLockedAsync(async () =>
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
            UPDATE loft_catches SET
                incumbent_path = @incumbentPath,
                alert_did_not_fire = @alertDidNotFire,
                real_world_discovered_at = @realWorldDiscoveredAt
            WHERE catch_id = @catchId
            """;
            cmd.Parameters.AddWithValue("@incumbentPath", (object?)incumbentPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@alertDidNotFire", BoolToDbValue(alertDidNotFire));
            cmd.Parameters.AddWithValue("@realWorldDiscoveredAt",
                realWorldDiscoveredAt?.ToString("O") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@catchId", catchId);
            return await cmd.ExecuteNonQueryAsync();
        });

    public Task<IReadOnlyList<LoftCatch>> GetRecentCatchesAsync(TimeSpan since, CatchCategory? category = null)
        => RunLockedAsync(async () =>
        {
            var cutoff = DateTime.UtcNow - since;
            using var cmd = _connection.CreateCommand();
            var sql = """
            SELECT catch_id, timestamp, category, severity, file_path, message_type,
                   sending_application, error_count, warning_count, estimated_cost_cents, root_cause,
                   incumbent_path, alert_did_not_fire, real_world_discovered_at,
                   cost_basis, labor_basis_cents, labor_loaded_rate_cents, labor_ticket_hours, labor_trace_hours FROM loft_catches WHERE timestamp >= @cutoff
            """;
            // The category filter compares the stored enum name exactly.
            if (category.HasValue)
            {
                sql += " AND category = @category";
                cmd.Parameters.AddWithValue("@category", category.Value.ToString());
            }
            sql += " ORDER BY timestamp DESC";
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("O"));

            var catches = new List<LoftCatch>();
            using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
                catches.Add(MapCatch(reader));

            return (IReadOnlyList<LoftCatch>)catches.AsReadOnly();
        });
}
