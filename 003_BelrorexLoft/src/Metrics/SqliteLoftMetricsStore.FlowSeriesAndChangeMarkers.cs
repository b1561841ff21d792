/*
 * Persists and queries two kinds of data on one shared SQLite connection: per-flow last-seen and
 * hourly/daily counters, and version-change markers for subjects with budgets and coverage floors.
 * Public methods run their SQL inside RunLockedAsync, and several private helpers take an open
 * transaction so their statements commit or roll back together. ObserveVersionAsync is the main
 * write path. It validates and normalises its input, enforces the subject budget (recording
 * refusals), claims or reads the subject's current row, inserts a marker when the version moved,
 * and then trims markers to the marker budget. Reads turn stored strings back into enums and
 * tokens, and skip any row that fails that check.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Flow;
using Belrorex.Loft.Provenance;

namespace Belrorex.Loft.Metrics;

public partial class SqliteLoftMetricsStore : IAcceptanceMetricsStore, ILoftMetricsStore, IFlowMetricsStore, IAlertHistorySink, IChangeMarkerStore, IDisposable
{
    /// <summary>Every flow key seen, most recent first (optionally scoped to one interface).</summary>
    public Task<IReadOnlyList<FlowLastSeen>> GetFlowSeriesAsync(string? interfaceId = null) =>
        RunLockedAsync<IReadOnlyList<FlowLastSeen>>(async () =>
        {
            // A null or empty interfaceId returns every row; the parameter is only bound when the
            // WHERE clause is appended.
            await using var cmd = _connection.CreateCommand();
            var sql = @"
            SELECT interface_id, source, standard, message_class, last_seen_at, total_observed
            FROM loft_flow_last_seen";
            if (!string.IsNullOrEmpty(interfaceId))
            {
                sql += " WHERE interface_id = @interfaceId";
                cmd.Parameters.AddWithValue("@interfaceId", interfaceId);
            }
            // The ordering relies on last_seen_at being stored as text that sorts in time order.
            sql += " ORDER BY last_seen_at DESC";
            cmd.CommandText = sql;
            var series = new List<FlowLastSeen>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                series.Add(new FlowLastSeen
                {
                    Key = new FlowKey(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)),
                    LastSeenAt = ReadInstant(reader.GetString(4)),
                    TotalObserved = reader.GetInt64(5),
                });
            }
            return series.AsReadOnly();
        });

    public Task<int> GetFlowSeriesCountAsync() => RunLockedAsync(async () =>
    {
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM loft_flow_last_seen";
        // COUNT(*) comes back as a 64-bit integer and is narrowed to int here.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
    });

    /// <summary>The census by standard, as <see cref="GetFlowSeriesCensusAsyncImpl"/> reads it, under the store's lock.</summary>
    public Task<FlowSeriesCensus> GetFlowSeriesCensusAsync(int seriesBudget) =>
        RunLockedAsync(() => GetFlowSeriesCensusAsyncImpl(seriesBudget));

    /// <summary>
    /// Folds the hourly buckets into daily buckets. Idempotent (INSERT OR REPLACE), so
    /// re-folding the current day as more hours land simply refreshes it.
    /// </summary>
    public Task<int> RollupFlowHourlyToDailyAsync(CancellationToken ct) => RunLockedAsync(async () =>
    {
        // Every hourly row is re-aggregated on each call. The result is the number of rows SQLite
        // reports as changed by the INSERT OR REPLACE.
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = @"
            INSERT OR REPLACE INTO loft_flow_daily
                (day_bucket, interface_id, source, standard, message_class, messages_processed, errors, successes)
            SELECT
                substr(hour_bucket, 1, 10) AS day_bucket,
                interface_id, source, standard, message_class,
                SUM(messages_processed), SUM(errors), SUM(successes)
            FROM loft_flow_hourly
            GROUP BY substr(hour_bucket, 1, 10), interface_id, source, standard, message_class";
        // substr(hour_bucket, 1, 10) keeps the yyyy-MM-dd prefix of the HourBucket text, so every
        // hour of a day groups into one daily row per flow key.
        return await cmd.ExecuteNonQueryAsync(ct);
    });

    /// <summary>
    /// Age pruning for the last-seen series: removes every flow key not seen within
    /// <paramref name="maxAge"/>.
    /// </summary>
    public Task<int> PurgeFlowSeriesOlderThanAsync(TimeSpan maxAge, CancellationToken ct) => RunLockedAsync(async () =>
    {
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM loft_flow_last_seen WHERE last_seen_at < @cutoff";
        // The cutoff is written as round-trip "O" text, so the comparison is a string comparison
        // against stored last_seen_at values. Rows exactly at the cutoff are kept.
        cmd.Parameters.AddWithValue("@cutoff", (DateTime.UtcNow - maxAge).ToString("O"));
        return await cmd.ExecuteNonQueryAsync(ct);
    });

    /// <summary>
    /// Counts rows of the named table. The name is placed straight into the SQL, so callers pass a
    /// table name, not user text.
    /// </summary>
    private async Task<long> CountRowsAsync(string table)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM " + table;
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Binds the four FlowKey parts under the parameter names that the flow SQL statements expect.
    /// </summary>
    private static void BindKey(SqliteCommand cmd, FlowKey key)
    {
        cmd.Parameters.AddWithValue("@interfaceId", key.InterfaceId);
        cmd.Parameters.AddWithValue("@source", key.Source);
        cmd.Parameters.AddWithValue("@standard", key.Standard);
        cmd.Parameters.AddWithValue("@messageClass", key.MessageClass);
    }

    // The hour bucket is a yyyy-MM-dd HH:00 string rather than an SQLite datetime,
    // so that lexicographic order equals chronological order for range queries.
    private static string HourBucket(DateTime value) =>
        value.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads back the HourBucket format. The HH:mm pattern accepts the literal 00 minutes, and the
    /// result is marked UTC because the bucket text carries no zone.
    /// </summary>
    private static DateTime ReadHourBucket(string value) =>
        DateTime.SpecifyKind(
            DateTime.ParseExact(value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            DateTimeKind.Utc);

    /// <summary>
    /// Returns a marker only when a stored prior version differs from the newly observed one. Every
    /// other outcome returns null: invalid input, the budget sentinel, a refused new subject, an
    /// unchanged version, or no prior.
    /// </summary>
    public Task<ChangeMarker?> ObserveVersionAsync(
        ChangeSubject subject,
        ChangeSide side,
        VersionToken version,
        ChangeDetection detection,
        DateTime observedAtUtc,
        int subjectBudget,
        CancellationToken ct = default) => RunLockedAsync(async () =>
    {
        // Invalid subjects, a null or unnormalisable version, a non-UTC timestamp and a negative
        // budget (other than the sentinel) all return null before any transaction is opened, so
        // nothing is written.
        var normalisedSubject = _versionTokens.NormalizeSubject(subject);
        if (!_versionTokens.HasValidSubject(normalisedSubject) ||
            version == null ||
            !_versionTokens.TryNormalize(version, out var normalisedVersion) ||
            observedAtUtc.Kind != DateTimeKind.Utc ||
            (subjectBudget < 0 && subjectBudget != ChangeProvenanceSnapshot.UnrepresentableSizeObservation))
        {
            return null;
        }

        // All reads and writes below share this transaction. A return path that does not commit
        // leaves the transaction to be rolled back on disposal.
        await using var transaction = (SqliteTransaction)await _connection.BeginTransactionAsync(ct);
        // The sentinel budget records no observation. It only applies marker trimming and commits.
        if (subjectBudget == ChangeProvenanceSnapshot.UnrepresentableSizeObservation)
        {
            // Library callers may supply an explicit zero; only the storage entry
            // points translate their unsigned invariant into this internal sentinel.
            await TrimMarkerBudgetAsync(transaction, ct);
            await transaction.CommitAsync(ct);
            return null;
        }
        var interfaceId = normalisedSubject.InterfaceId!;
        var subjectKind = normalisedSubject.Kind.ToString();
        var subjectId = normalisedSubject.SubjectId;
        // This command is reused for several statements below; its CommandText and parameters are
        // swapped between uses.
        await using var counts = _connection.CreateCommand();
        counts.Transaction = transaction;
        counts.CommandText = "SELECT EXISTS(SELECT 1 FROM loft_change_v2_current WHERE interface_id=@interfaceId AND subject_kind=@kind AND subject_id=@subjectId)";
        BindSubject(counts, interfaceId, subjectKind, subjectId);
        // Existing identity updates never consume new subject capacity, including when the
        // configured budget is exhausted. Refused and observed identities are disjoint.
        var existing = Convert.ToInt64(await counts.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) == 1;
        await using var refused = _connection.CreateCommand();
        refused.Transaction = transaction;
        refused.CommandText = "SELECT EXISTS(SELECT 1 FROM loft_change_v2_refused WHERE interface_id=@interfaceId AND subject_kind=@kind AND subject_id=@subjectId)";
        BindSubject(refused, interfaceId, subjectKind, subjectId);
        var alreadyRefused = Convert.ToInt64(await refused.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) == 1;
        // Only a subject with no current row is checked against the budget. For example, with
        // subjectBudget 100 and observed_subject_count 100, 100 >= 100 refuses it, and a budget of
        // 0 refuses every new subject.
        if (!existing)
        {
            counts.CommandText = "SELECT observed_subject_count FROM loft_change_v2_storage_counts WHERE singleton=1";
            var count = Convert.ToInt64(await counts.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            if (count >= subjectBudget)
            {
                // The refusal is committed on its own, so refusal counters persist even though no
                // observation is stored.
                await RecordRefusedSubjectAsync(interfaceId, subjectKind, subjectId, observedAtUtc, ct, transaction);
                await transaction.CommitAsync(ct);
                return null;
            }
        }
        // TryCaptureAsync already pins a new subject's first value. This claim closes
        // the race if another handle captured the same first event while this path
        // was outside the writer lock: an existing tuple always takes precedence.
        counts.CommandText = "INSERT INTO loft_change_v2_current(interface_id,subject_kind,subject_id,side,version,version_kind,observed_at) VALUES(@interfaceId,@kind,@subjectId,@side,@version,@versionKind,@observedAt) ON CONFLICT DO NOTHING";
        // ON CONFLICT DO NOTHING makes claimed 0 when a current row already exists; that row is
        // then treated as existing.
        BindSubject(counts, interfaceId, subjectKind, subjectId);
        counts.Parameters.AddWithValue("@side", side.ToString());
        counts.Parameters.AddWithValue("@version", normalisedVersion.Value);
        counts.Parameters.AddWithValue("@versionKind", normalisedVersion.Kind.ToString());
        counts.Parameters.AddWithValue("@observedAt", observedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        var claimed = await counts.ExecuteNonQueryAsync(ct);
        if (claimed == 0)
        {
            existing = true;
        }

        // The parameters are cleared so the lookup below binds a fresh set rather than inheriting
        // the claim's parameters.
        counts.Parameters.Clear();
        // The prior version is only returned when the current row holds exactly this side,
        // timestamp, version and kind. A row holding any other tuple yields no value.
        counts.CommandText = "SELECT prior_version FROM loft_change_v2_current WHERE interface_id=@interfaceId AND subject_kind=@kind AND subject_id=@subjectId AND side=@side AND observed_at=@observedAt AND version=@version AND version_kind=@versionKind";
        BindSubject(counts, interfaceId, subjectKind, subjectId);
        counts.Parameters.AddWithValue("@side", side.ToString());
        counts.Parameters.AddWithValue("@observedAt", observedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        counts.Parameters.AddWithValue("@version", normalisedVersion.Value);
        counts.Parameters.AddWithValue("@versionKind", normalisedVersion.Kind.ToString());
        var priorMetadata = await counts.ExecuteScalarAsync(ct);
        // When there is no prior to compare against, no marker is produced. If the subject was not
        // already present, returning without commit discards the claim made above.
        if (priorMetadata == null || priorMetadata is string { Length: 0 })
        {
            if (existing)
            {
                // A page capture proves a complete enumeration, not the absence of later
                // individual watch events. It may confirm an unchanged observed revision,
                // but it must neither mint a page boundary nor silently forget that the
                // enumerated subject was lost while this process was not watching.
                await transaction.CommitAsync(ct);
            }
            return null;
        }

        // The stored prior packs value and kind separated by a NUL character; index 0 is the value
        // and index 1 the kind. A value that fails ReadToken's normalised readback throws rather
        // than producing a marker.
        var prior = priorMetadata is string priorText
            ? (ReadToken(priorText.Split('\0')[0], priorText.Split('\0')[1]) ?? throw new InvalidOperationException("Stored prior version failed normalised readback."))
            : null;
        // Tokens are compared with ==, so both value and kind must match for the observation to
        // count as unchanged.
        if (prior == normalisedVersion)
        {
            await transaction.CommitAsync(ct);
            return null; // A page/rescan value equal to the pinned one is never an event.
        }

        var marker = new ChangeMarker
        {
            Subject = normalisedSubject,
            Side = side,
            Detection = detection,
            ObservedAtUtc = observedAtUtc,
            PriorVersion = prior,
            CurrentVersion = normalisedVersion,
        };
        // The NOT EXISTS guard makes a repeat of the identical marker tuple insert nothing. The
        // marker object is still returned to the caller.
        await using var insert = _connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = @"
            INSERT INTO loft_change_v2_markers
                (marker_id, interface_id, subject_kind, subject_id, side, detection,
                 prior_version, prior_version_kind, current_version, current_version_kind, observed_at)
            SELECT @id, @interfaceId, @kind, @subjectId, @side, @detection, @prior, @priorKind, @current, @currentKind, @at
            WHERE NOT EXISTS(SELECT 1 FROM loft_change_v2_markers
                WHERE interface_id=@interfaceId AND subject_kind=@kind AND subject_id=@subjectId
                  AND side=@side AND detection=@detection AND prior_version=@prior
                  AND prior_version_kind=@priorKind AND current_version=@current
                  AND current_version_kind=@currentKind AND observed_at=@at)";
        // The id is derived from the current version and observation, not the prior, so the same
        // inputs always give the same id.
        insert.Parameters.AddWithValue("@id", MarkerId(interfaceId, subjectKind, subjectId, side, detection, normalisedVersion, observedAtUtc));
        BindSubject(insert, interfaceId, subjectKind, subjectId);
        insert.Parameters.AddWithValue("@side", side.ToString());
        insert.Parameters.AddWithValue("@detection", detection.ToString());
        insert.Parameters.AddWithValue("@prior", prior!.Value);
        insert.Parameters.AddWithValue("@priorKind", prior.Kind.ToString());
        insert.Parameters.AddWithValue("@current", normalisedVersion.Value);
        insert.Parameters.AddWithValue("@currentKind", normalisedVersion.Kind.ToString());
        insert.Parameters.AddWithValue("@at", observedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        await insert.ExecuteNonQueryAsync(ct);
        // Trimming runs in the same transaction, so the new marker and any evictions commit
        // together.
        await TrimMarkerBudgetAsync(transaction, ct);
        await transaction.CommitAsync(ct);
        return marker;
    });

    public Task<IReadOnlyList<ChangeMarker>> GetInterfaceMarkersAsync(string interfaceId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // An interface id that does not normalise yields an empty list without taking the store
        // lock.
        var normalised = _versionTokens.NormalizeIdentity(interfaceId);
        return normalised == null ? Task.FromResult<IReadOnlyList<ChangeMarker>>([]) : QueryMarkersAsync(normalised, fromUtc, toUtc, ct);
    }

    /// <summary>
    /// Deployment markers are the rows stored with an empty interface_id; QueryMarkersCoreAsync
    /// passes the empty string through unnormalised.
    /// </summary>
    public Task<IReadOnlyList<ChangeMarker>> GetDeploymentMarkersAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default) =>
        QueryMarkersAsync("", fromUtc, toUtc, ct);

    public Task<bool> HasCoverageAsync(string interfaceId, DateTime asOfUtc, CancellationToken ct = default)
    {
        // The tick check keeps asOfUtc minus the window from going below DateTime.MinValue. For
        // example, a one-hour window with asOfUtc 30 minutes after MinValue returns false instead
        // of subtracting. A zero or negative window also means no coverage.
        if (_changeRules.AttributionWindow <= TimeSpan.Zero || asOfUtc.Ticks < _changeRules.AttributionWindow.Ticks)
        {
            return Task.FromResult(false);
        }

        return HasCoverageAsync(interfaceId, asOfUtc - _changeRules.AttributionWindow, asOfUtc, ct);
    }

    /// <summary>The full census (<see cref="CountChangeMarkersAsync"/>, one snapshot of its own), under the store's lock.</summary>
    public Task<ChangeMarkerCensus> GetChangeMarkerCensusAsync(int subjectBudget, CancellationToken ct = default) =>
        RunLockedAsync(() =>
        {
            // Cancellation is checked once the lock is held, before any counting starts.
            ct.ThrowIfCancellationRequested();
            return CountChangeMarkersAsync(subjectBudget, ct);
        });

    public Task<int> PurgeChangeMarkersOlderThanAsync(TimeSpan retention, CancellationToken ct = default) =>
        RunLockedAsync(async () =>
        {
            var now = DateTime.UtcNow;
            // A non-positive retention removes nothing. A retention longer than the ticks since
            // MinValue would make the cutoff unrepresentable, so it also returns 0.
            if (retention <= TimeSpan.Zero || retention.Ticks > now.Ticks)
            {
                return 0;
            }

            var cutoff = now - retention;
            await using var transaction = (SqliteTransaction)await _connection.BeginTransactionAsync(ct);
            await using var cmd = CoverageCommand(transaction);
            cmd.CommandText = "DELETE FROM loft_change_v2_markers WHERE observed_at < @cutoff";
            cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("O", CultureInfo.InvariantCulture));
            var removed = await cmd.ExecuteNonQueryAsync(ct);
            // Age evictions go into the same markers_pruned counter as budget evictions, inside
            // the same transaction.
            await CountPrunedMarkersAsync(transaction, removed, ct);
            // floor_at only moves forward. For example, with floor_at already later than the
            // cutoff it stays unchanged, while a NULL or earlier floor becomes the cutoff.
            cmd.CommandText = @"UPDATE loft_change_v2_coverage_state SET floor_at = CASE
            WHEN floor_at IS NULL OR floor_at < @cutoff THEN @cutoff ELSE floor_at END WHERE singleton=1";
            await cmd.ExecuteNonQueryAsync(ct);
            // A cancellation here, after the statements but before commit, makes the delete and
            // floor update roll back together.
            ct.ThrowIfCancellationRequested();
            await transaction.CommitAsync(ct);
            return removed;
        });

    public Task<ChangeEvidenceWindow> ReadChangeEvidenceAsync(string interfaceId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default) =>
        RunLockedAsync(async () =>
        {
            ct.ThrowIfCancellationRequested();
            var normalised = _versionTokens.NormalizeIdentity(interfaceId);
            // Unresolvable ids, non-UTC bounds or an inverted range return an empty window with
            // coverage false.
            if (normalised == null || fromUtc.Kind != DateTimeKind.Utc || toUtc.Kind != DateTimeKind.Utc || fromUtc > toUtc)
            {
                return new ChangeEvidenceWindow([], [], false);
            }

            // One deferred transaction spans the three reads so they see the same database state;
            // it is only read from and is disposed without commit.
            await using var transaction = _connection.BeginTransaction(true);
            var interfaceMarkers = await QueryMarkersCoreAsync(normalised, fromUtc, toUtc, ct, transaction);
            var deploymentMarkers = await QueryMarkersCoreAsync("", fromUtc, toUtc, ct, transaction);
            var hasCoverage = await HasCoverageCoreAsync(normalised, fromUtc, toUtc, ct, transaction, false);
            // Coverage is reported only if the coverage check passes and neither marker query
            // skipped a malformed row.
            return new ChangeEvidenceWindow(interfaceMarkers.Markers, deploymentMarkers.Markers, hasCoverage && interfaceMarkers.Valid && deploymentMarkers.Valid);
        });

    private Task<IReadOnlyList<ChangeMarker>> QueryMarkersAsync(string interfaceId, DateTime fromUtc, DateTime toUtc, CancellationToken ct) =>
        RunLockedAsync(async () => (await QueryMarkersCoreAsync(interfaceId, fromUtc, toUtc, ct)).Markers);

    private async Task<(IReadOnlyList<ChangeMarker> Markers, bool Valid)> QueryMarkersCoreAsync(
        string interfaceId,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct,
        SqliteTransaction? tx = null)
    {
        // The empty string is the deployment scope and is passed through as is; any other id must
        // normalise or the result is empty and invalid.
        var normalised = interfaceId == "" ? interfaceId : _versionTokens.NormalizeIdentity(interfaceId);
        if (normalised == null)
        {
            return ([], false);
        }

        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
            SELECT observed_at, interface_id, subject_kind, subject_id, side, detection,
                   prior_version, prior_version_kind, current_version, current_version_kind
            FROM loft_change_v2_markers
            WHERE interface_id = @interfaceId AND observed_at >= @from AND observed_at <= @to
            ORDER BY observed_at DESC";
        cmd.Parameters.AddWithValue("@interfaceId", normalised);
        cmd.Parameters.AddWithValue("@from", fromUtc.ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@to", toUtc.ToString("O", CultureInfo.InvariantCulture));
        var markers = new List<ChangeMarker>();
        var valid = true;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A disk cache is not a trusted contract boundary: a persisted enum name may no
            // longer be defined, so reject or explicitly normalise it; never cast it blindly.
            if (!Enum.TryParse<ChangeSubjectKind>(reader.GetString(2), out var kind) ||
                !Enum.IsDefined(kind) ||
                !Enum.TryParse<ChangeSide>(reader.GetString(4), out var side) ||
                !Enum.IsDefined(side) ||
                !Enum.TryParse<ChangeDetection>(reader.GetString(5), out var detection) ||
                !Enum.IsDefined(detection))
            {
                // A row with an unknown enum name is skipped. Valid is set false so callers can
                // tell that the list is incomplete.
                valid = false;
                continue;
            }

            var storedInterfaceId = reader.GetString(1);
            // An empty stored interface_id becomes a null interface on the subject, matching
            // deployment-scoped markers.
            var subject = new ChangeSubject(storedInterfaceId.Length == 0 ? null : storedInterfaceId, kind, reader.GetString(3));
            var prior = reader.IsDBNull(6) || reader.IsDBNull(7) ? null : ReadToken(reader.GetString(6), reader.GetString(7));
            var current = ReadToken(reader.GetString(8), reader.GetString(9));
            // A row is also rejected if its subject is not already normalised, its current token
            // fails readback, or prior value and kind are not both present or both NULL. An
            // unparseable or non-UTC timestamp is rejected as well.
            if (_versionTokens.NormalizeSubject(subject) != subject ||
                current == null ||
                ((!reader.IsDBNull(6) && prior == null)) ||
                reader.IsDBNull(6) != reader.IsDBNull(7) ||
                !DateTime.TryParse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var observedAt) ||
                observedAt.Kind != DateTimeKind.Utc)
            {
                valid = false;
                continue;
            }

            markers.Add(new ChangeMarker
            {
                Subject = subject,
                Side = side,
                Detection = detection,
                ObservedAtUtc = observedAt,
                PriorVersion = prior,
                CurrentVersion = current,
            });
        }

        return (markers, valid);
    }

    /// <summary>
    /// Counts rows in loft_change_v2_current, optionally inside the caller's transaction.
    /// </summary>
    private async Task<int> CountTrackedSubjectsAsync(CancellationToken ct, SqliteTransaction? transaction = null)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT COUNT(*) FROM loft_change_v2_current";
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
    }

    private async Task RecordRefusedSubjectAsync(string interfaceId, string kind, string subjectId, DateTime observedAtUtc, CancellationToken ct, SqliteTransaction transaction)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = @"SELECT EXISTS(SELECT 1 FROM loft_change_v2_refused
            WHERE interface_id=@interfaceId AND subject_kind=@kind AND subject_id=@subjectId)";
        BindSubject(cmd, interfaceId, kind, subjectId);
        // Whether the subject was already in the refused table decides below if this refusal
        // counts as an overflow.
        var alreadyNamed = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) == 1;
        cmd.CommandText = @"
            INSERT INTO loft_change_v2_refused (interface_id, subject_kind, subject_id, first_refused_at)
            SELECT @interfaceId, @kind, @subjectId, @observedAt
            WHERE (SELECT COUNT(*) FROM loft_change_v2_refused) < @budget
            ON CONFLICT(interface_id, subject_kind, subject_id) DO NOTHING";
        // A negative RefusedSubjectBudget is clamped to 0, so the refused table then accepts no
        // new names.
        cmd.Parameters.AddWithValue("@budget", Math.Max(0, _changeRules.RefusedSubjectBudget));
        cmd.Parameters.AddWithValue("@observedAt", observedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        // Only the transition past a configured budget makes overflow_observations
        // evidential. Persisting the refused value itself is deliberately excluded.
        var inserted = await cmd.ExecuteNonQueryAsync(ct);
        cmd.CommandText = @"UPDATE loft_change_v2_storage_counts SET
            refusal_observations = CASE WHEN refusal_observations < 9223372036854775807 THEN refusal_observations+1 ELSE refusal_observations END,
            refusal_overflow_observations = CASE WHEN @overflow=1 AND refusal_overflow_observations < 9223372036854775807
                THEN refusal_overflow_observations+1 ELSE refusal_overflow_observations END WHERE singleton=1";
        // Overflow is 1 only when the subject was not already named and the insert added nothing,
        // meaning the refused table was at its budget. Both counters stop at the 64-bit maximum
        // instead of wrapping.
        cmd.Parameters.AddWithValue("@overflow", alreadyNamed || inserted != 0 ? 0 : 1);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Keeps only the newest MarkerBudget markers, ordered by observed_at then marker_id. The
    /// newest evicted timestamp becomes the coverage floor.
    /// </summary>
    private async Task TrimMarkerBudgetAsync(SqliteTransaction tx, CancellationToken ct)
    {
        await using var cmd = CoverageCommand(tx);
        cmd.CommandText = @"SELECT MAX(observed_at) FROM loft_change_v2_markers WHERE marker_id NOT IN
            (SELECT marker_id FROM loft_change_v2_markers ORDER BY observed_at DESC, marker_id DESC LIMIT @budget)";
        cmd.Parameters.AddWithValue("@budget", Math.Max(0, _changeRules.MarkerBudget));
        // MAX over no evicted rows is NULL, which is not a string, so nothing is trimmed when the
        // store is within budget.
        if (await cmd.ExecuteScalarAsync(ct) is not string floor)
        {
            return;
        }

        // For example, with a budget of 3 and markers at t1 to t5, t5, t4 and t3 are kept and t1
        // and t2 are deleted; the floor is raised to t2.
        cmd.CommandText = @"DELETE FROM loft_change_v2_markers WHERE marker_id NOT IN
            (SELECT marker_id FROM loft_change_v2_markers ORDER BY observed_at DESC, marker_id DESC LIMIT @budget)";
        var removed = await cmd.ExecuteNonQueryAsync(ct);
        await CountPrunedMarkersAsync(tx, removed, ct);
        cmd.CommandText = @"UPDATE loft_change_v2_coverage_state SET floor_at = CASE
            WHEN floor_at IS NULL OR floor_at < @floor THEN @floor ELSE floor_at END WHERE singleton=1";
        cmd.Parameters.AddWithValue("@floor", floor);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Adds removed to markers_pruned without overflow. For example, with markers_pruned one below
    /// the 64-bit maximum and removed 5, the check fails and the counter is set to the maximum.
    /// </summary>
    private async Task CountPrunedMarkersAsync(SqliteTransaction tx, int removed, CancellationToken ct)
    {
        await using var cmd = CoverageCommand(tx);
        // A marker-budget eviction is counted the same as an age eviction.
        cmd.CommandText = @"UPDATE loft_change_v2_storage_counts SET markers_pruned = CASE
            WHEN markers_pruned <= 9223372036854775807 - @removed THEN markers_pruned + @removed
            ELSE 9223372036854775807 END WHERE singleton=1";
        cmd.Parameters.AddWithValue("@removed", removed);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Binds the three subject identity parameters shared by the change-marker SQL statements.
    /// </summary>
    private static void BindSubject(SqliteCommand cmd, string interfaceId, string kind, string subjectId)
    {
        cmd.Parameters.AddWithValue("@interfaceId", interfaceId);
        cmd.Parameters.AddWithValue("@kind", kind);
        cmd.Parameters.AddWithValue("@subjectId", subjectId);
    }

    /// <summary>
    /// Returns a token only for a defined kind name and a value that normalises to exactly this
    /// value and kind. Stored text that is not already in normalised form is rejected as null.
    /// </summary>
    private VersionToken? ReadToken(string value, string kind)
    {
        if (!Enum.TryParse<VersionTokenKind>(kind, out var parsed) || !Enum.IsDefined(parsed))
        {
            return null;
        }
        var token = new VersionToken(value, parsed);
        return _versionTokens.Normalize(value) == token ? token : null;
    }

    /// <summary>
    /// For each listed table that exists in sqlite_master, records its row count under the full
    /// table name. A missing table is left out of the dictionary rather than counted as zero.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, long>> ReadLegacyChangeCountsAsync(SqliteTransaction tx, CancellationToken ct)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var suffix in new[] { "markers", "current", "refused", "storage_counts", "coverage_passes", "coverage_intervals", "coverage_state" })
        {
            var table = "loft_change_" + suffix;
            await using var cmd = CoverageCommand(tx);
            cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name=@table)";
            cmd.Parameters.AddWithValue("@table", table);
            if (Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) != 1) continue;
            cmd.CommandText = "SELECT COUNT(*) FROM " + table;
            counts[table] = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        }
        return counts;
    }

    private static string MarkerId(string interfaceId, string kind, string subjectId, ChangeSide side, ChangeDetection detection, VersionToken version, DateTime observedAtUtc)
    {
        // Serialising the fields as a JSON array keeps their boundaries unambiguous before
        // hashing. The leading tag separates these hashes from other inputs.
        var json = JsonSerializer.Serialize((string[])["change-marker-v2", interfaceId, kind, subjectId, side.ToString(), detection.ToString(), version.Kind.ToString(), version.Value, observedAtUtc.ToString("O", CultureInfo.InvariantCulture)]);
        // The SHA-256 digest is written as 64 lowercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }
}
