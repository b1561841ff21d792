/*
 * Records one observed version of a subject in SQLite and yields a change marker when that version
 * differs from the last one stored for the subject. Inputs are normalized and validated first. A
 * single transaction then reads the subject's current row, checks ordering and side, and applies a
 * budget on tracked subjects. A differing version inserts a marker and trims markers to their
 * budget. An observation that passes every check then upserts the current row and commits.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Flow;
using Belrorex.Loft.Provenance;

namespace Belrorex.Loft.Metrics;

public partial class SqliteLoftMetricsStore : ILoftMetricsStore, IAlertHistorySink, IAcceptanceMetricsStore, IFlowMetricsStore, IChangeMarkerStore, IDisposable
{
    public async Task<ChangeMarker?> RecordChangeObservationAsync(
        ChangeSubject subject,
        VersionToken version,
        ChangeSide side,
        ChangeDetection detection,
        DateTime observedAtUtc,
        int subjectBudget,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (version is null || !Enum.IsDefined(version.Kind)) return null;
        // Normalization can reject a subject or token by yielding null, which the next check turns
        // into a null result.
        subject = _versionTokens.NormalizeSubject(subject);
        version = _versionTokens.Normalize(version.Value);
        if (subject is null || version is null) return null;
        // Times must be UTC because they are stored in round-trip "O" form and compared with
        // stored values that are parsed back as UTC.
        if (observedAtUtc.Kind != DateTimeKind.Utc || !Enum.IsDefined(side) || !Enum.IsDefined(detection) || !Enum.IsDefined(subject.Kind)) return null;
        using var transaction = _connection.BeginTransaction();
        using var currentCommand = _connection.CreateCommand();
        currentCommand.Transaction = transaction;
        currentCommand.CommandText = """
            SELECT version, version_kind, observed_at, side FROM loft_change_v2_current
            WHERE interface_id = @interfaceId AND subject_kind = @kind AND subject_id = @subjectId
            """;
        // A null interface id is stored as an empty string because SQL equality never matches
        // NULL, so neither this lookup nor the upsert's conflict key would find the row.
        var storedInterfaceId = subject.InterfaceId ?? ""; var storedKind = subject.Kind.ToString();
        BindSubject(currentCommand, storedInterfaceId, storedKind, subject.SubjectId);
        VersionToken? prior = null; bool known = false; DateTime priorObservedAt = DateTime.MinValue; string? priorSide = null;
        // A stored row must parse back to a token and a UTC time, which RoundtripKind keeps. If it
        // doesn't, the call returns null before Commit, and disposing the uncommitted transaction
        // rolls it back.
        using (var reader = await currentCommand.ExecuteReaderAsync(ct))
        if (await reader.ReadAsync(ct)) { known = true; prior = ReadToken(reader.GetString(0), reader.GetString(1)); if (prior is null || !DateTime.TryParse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out priorObservedAt) || priorObservedAt.Kind != DateTimeKind.Utc) return null; priorSide = reader.GetString(3); }
        // A known subject accepts only observations strictly later than the stored one and from
        // the same side. An equal or earlier time, or a switch of side, is dropped.
        if (known && (observedAtUtc <= priorObservedAt || priorSide != side.ToString())) return null;
        // Example: a caller budget of 50 with a rule budget of 20 gives 20, and a negative budget
        // gives 0, which refuses every new subject.
        var effectiveBudget = Math.Max(0, Math.Min(subjectBudget, _changeRules.SubjectBudget));
        // Only subjects with no current row count against the budget. A refusal is recorded and
        // committed, so it persists even though the result is null.
        if (!known && await CountTrackedSubjectsAsync(ct, transaction) >= effectiveBudget)
        { await RecordRefusedSubjectAsync(storedInterfaceId, storedKind, subject.SubjectId, observedAtUtc, ct, transaction); ct.ThrowIfCancellationRequested(); transaction.Commit(); return null; }
        var marker = new ChangeMarker { Subject = subject, Side = side, Detection = detection, ObservedAtUtc = observedAtUtc, PriorVersion = prior, CurrentVersion = version };
        // A first sighting has a null prior, so it compares unequal and produces a marker.
        var meaningful = prior != version;
        // With no marker budget, a changed version is rejected outright, and the current row is
        // left as it was.
        if (meaningful && _changeRules.MarkerBudget < 1) return null;
        if (meaningful)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
            INSERT OR IGNORE INTO loft_change_v2_markers
                (marker_id, observed_at, interface_id, subject_kind, subject_id, side, detection,
                 prior_version, prior_version_kind, current_version, current_version_kind)
            VALUES
                (@markerId, @observedAt, @interfaceId, @kind, @subjectId, @side, @detection,
                 @priorVersion, @priorKind, @currentVersion, @currentKind)
            """;
            BindSubject(command, storedInterfaceId, storedKind, subject.SubjectId);
            // The id combines subject, side, detection, version and time, and a repeated id is
            // ignored by INSERT OR IGNORE rather than failing the transaction.
            command.Parameters.AddWithValue("@markerId", MarkerId(storedInterfaceId, storedKind, subject.SubjectId, side, detection, version, observedAtUtc));
            command.Parameters.AddWithValue("@observedAt", observedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@side", side.ToString());
            command.Parameters.AddWithValue("@detection", detection.ToString());
            command.Parameters.AddWithValue("@priorVersion", prior?.Value ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@priorKind", prior?.Kind.ToString() ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@currentVersion", version.Value);
            command.Parameters.AddWithValue("@currentKind", version.Kind.ToString());
            await command.ExecuteNonQueryAsync(ct);
            // Trimming runs inside the same transaction after the insert, so the new marker counts
            // toward the budget.
            await TrimMarkerBudgetAsync(transaction, ct);
        }
        // The current row is upserted even when the version is unchanged. This advances
        // observed_at, so the next observation must be later still.
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
            INSERT INTO loft_change_v2_current
                (interface_id, subject_kind, subject_id, side, version, version_kind, observed_at)
            VALUES (@interfaceId, @kind, @subjectId, @side, @version, @versionKind, @observedAt)
            ON CONFLICT(interface_id, subject_kind, subject_id) DO UPDATE SET
                side = @side,
                version = @version,
                version_kind = @versionKind,
                observed_at = @observedAt
            """;
        BindSubject(update, storedInterfaceId, storedKind, subject.SubjectId);
        update.Parameters.AddWithValue("@side", side.ToString());
        update.Parameters.AddWithValue("@version", version!.Value);
        update.Parameters.AddWithValue("@versionKind", version.Kind.ToString());
        update.Parameters.AddWithValue("@observedAt", observedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        await update.ExecuteNonQueryAsync(ct);
        // Checking once more just before Commit means a call cancelled at this point is rolled
        // back.
        ct.ThrowIfCancellationRequested();
        transaction.Commit();
        // An unchanged version returns null even though its observation time was saved.
        return meaningful ? marker : null;
    }
}
