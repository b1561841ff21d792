/*
 * Persists deviation fingerprints and their individual occurrences in two SQLite tables, using
 * either a fresh connection per call or a connection shared with other stores. Each public method
 * obtains a ConnectionScope, runs one or two parameterized commands, and lets the scope dispose
 * only a connection it opened itself. Enums are stored as their names and timestamps as round-trip
 * ("o") text, so ReadFingerprint parses both back and the time filters compare strings.
 * InitializeAsync creates the tables the other methods assume, so it has to run before them.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// SQLite-backed fingerprint repository.
/// Provides durable storage for deviation fingerprints with indexes on status and last_seen_at.
/// </summary>
public sealed class FingerprintSqliteRepository : IFingerprintRepository
{
    /// <summary>
    /// Read only when no shared connection exists; the shared-connection constructor sets it to
    /// empty, and OpenScopeAsync never reaches it in that mode.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Non-null selects shared mode in OpenScopeAsync and disables disposal of the connection.
    /// </summary>
    private readonly SqliteConnection? _sharedConnection;
    private readonly ILogger<FingerprintSqliteRepository> _logger;

    public FingerprintSqliteRepository(string connectionString, ILogger<FingerprintSqliteRepository> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// Uses a SqliteConnection shared with other stores. The shared connection
    /// is owned by the caller and is never disposed by this repository.
    /// </summary>
    public FingerprintSqliteRepository(SqliteConnection sharedConnection,
        ILogger<FingerprintSqliteRepository> logger)
    {
        _connectionString = string.Empty;
        _sharedConnection = sharedConnection;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // The script holds several statements in one command text, and every CREATE uses IF NOT
        // EXISTS, so it can run against an existing database without error.
        cmd.CommandText = SchemaScript;
        await cmd.ExecuteNonQueryAsync(ct);
        _logger.LogDebug("Fingerprint SQLite schema initialized");
    }

    /// <inheritdoc />
    public async Task SaveFingerprintAsync(DeviationFingerprint fingerprint, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // INSERT OR REPLACE replaces the whole row for an existing fingerprint_key, so a save
        // overwrites every column, including count and status, with the values passed in.
        cmd.CommandText = """
            INSERT OR REPLACE INTO deviation_fingerprints
                (fingerprint_key, interface_id, deviation_type, field_path, severity,
                 description, expected_pattern, observed_pattern,
                 status, occurrence_count, first_seen_at, last_seen_at, closed_at, remediation_id)
            VALUES
                (@key, @interfaceId, @type, @fieldPath, @severity,
                 @description, @expectedPattern, @observedPattern,
                 @status, @occurrenceCount, @firstSeenAt, @lastSeenAt, @closedAt, @remediationId)
            """;
        cmd.Parameters.AddWithValue("@key", fingerprint.FingerprintKey);
        cmd.Parameters.AddWithValue("@interfaceId", fingerprint.InterfaceId);
        // Enums are stored by name; ReadFingerprint parses them with Enum.Parse, and the close and
        // suppress statements compare the literal names 'Open', 'Closed' and 'Suppressed'.
        cmd.Parameters.AddWithValue("@type", fingerprint.Type.ToString());
        cmd.Parameters.AddWithValue("@fieldPath", fingerprint.FieldPath);
        cmd.Parameters.AddWithValue("@severity", fingerprint.Severity.ToString());
        cmd.Parameters.AddWithValue("@description", fingerprint.Description);
        // Optional values are mapped to DBNull.Value so the column holds SQL NULL, which
        // ReadFingerprint turns back into null.
        cmd.Parameters.AddWithValue("@expectedPattern", (object?)fingerprint.ExpectedPattern ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@observedPattern", (object?)fingerprint.ObservedPattern ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status", fingerprint.Status.ToString());
        cmd.Parameters.AddWithValue("@occurrenceCount", fingerprint.OccurrenceCount);
        // Round-trip format keeps full precision and the kind marker, and the text comparisons in
        // the query and close statements depend on it.
        cmd.Parameters.AddWithValue("@firstSeenAt", fingerprint.FirstSeenAt.ToString("o"));
        cmd.Parameters.AddWithValue("@lastSeenAt", fingerprint.LastSeenAt.ToString("o"));
        cmd.Parameters.AddWithValue("@closedAt", (object?)fingerprint.ClosedAt?.ToString("o") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@remediationId", (object?)fingerprint.RemediationId ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <inheritdoc />
    public async Task<DeviationFingerprint?> GetFingerprintAsync(string fingerprintKey, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM deviation_fingerprints WHERE fingerprint_key = @key";
        cmd.Parameters.AddWithValue("@key", fingerprintKey);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // An unknown key yields null, which the service treats as a new fingerprint.
        if (!await reader.ReadAsync(ct))
            return null;

        return ReadFingerprint(reader);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DeviationFingerprint>> QueryFingerprintsAsync(
        FingerprintQuery query, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // "WHERE 1=1" lets each optional filter be appended as " AND ..." without tracking whether
        // it is the first condition.
        var sql = new System.Text.StringBuilder("SELECT * FROM deviation_fingerprints WHERE 1=1");

        // Each filter is added only when set; an empty or null InterfaceId counts as unset, so an
        // empty query returns every row, subject to paging.
        if (!string.IsNullOrEmpty(query.InterfaceId))
        {
            sql.Append(" AND interface_id = @interfaceId");
            cmd.Parameters.AddWithValue("@interfaceId", query.InterfaceId);
        }
        if (query.Type.HasValue)
        {
            sql.Append(" AND deviation_type = @type");
            cmd.Parameters.AddWithValue("@type", query.Type.Value.ToString());
        }
        if (query.Severity.HasValue)
        {
            sql.Append(" AND severity = @severity");
            cmd.Parameters.AddWithValue("@severity", query.Severity.Value.ToString());
        }
        if (query.Status.HasValue)
        {
            sql.Append(" AND status = @status");
            cmd.Parameters.AddWithValue("@status", query.Status.Value.ToString());
        }
        if (query.FromTime.HasValue)
        {
            // The time range filters on first_seen_at while results are ordered by last_seen_at;
            // both bounds are inclusive and compared as round-trip text.
            sql.Append(" AND first_seen_at >= @fromTime");
            cmd.Parameters.AddWithValue("@fromTime", query.FromTime.Value.ToString("o"));
        }
        if (query.ToTime.HasValue)
        {
            sql.Append(" AND first_seen_at <= @toTime");
            cmd.Parameters.AddWithValue("@toTime", query.ToTime.Value.ToString("o"));
        }

        sql.Append(" ORDER BY last_seen_at DESC");
        // Paging applies after the sort: Limit 50 with Offset 100 returns the third page of 50
        // fingerprints, most recently seen first.
        sql.Append($" LIMIT {query.Limit} OFFSET {query.Offset}");

        cmd.CommandText = sql.ToString();

        var results = new List<DeviationFingerprint>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            results.Add(ReadFingerprint(reader));
        }

        return results;
    }

    /// <inheritdoc />
    public async Task IncrementOccurrenceCountAsync(string fingerprintKey, DateTime occurredAt, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        // The summary row and the occurrence log are written by separate commands; the occurrence
        // row is what GetOccurrenceTrendAsync counts.
        await using var updateCmd = scope.Connection.CreateCommand();
        updateCmd.CommandText = """
            UPDATE deviation_fingerprints
            SET occurrence_count = occurrence_count + 1,
                last_seen_at = @now
            WHERE fingerprint_key = @key
            """;
        updateCmd.Parameters.AddWithValue("@key", fingerprintKey);
        updateCmd.Parameters.AddWithValue("@now", occurredAt.ToString("o"));
        await updateCmd.ExecuteNonQueryAsync(ct);

        // Occurrence rows are appended only here, and SaveFingerprintAsync writes none, so for a
        // fingerprint recorded through the service the trend counts start at its second sighting.
        await using var insertCmd = scope.Connection.CreateCommand();
        insertCmd.CommandText = """
            INSERT INTO deviation_occurrences (fingerprint_key, occurred_at)
            VALUES (@key, @occurredAt)
            """;
        insertCmd.Parameters.AddWithValue("@key", fingerprintKey);
        insertCmd.Parameters.AddWithValue("@occurredAt", occurredAt.ToString("o"));
        await insertCmd.ExecuteNonQueryAsync(ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DeviationOccurrenceBucket>> GetOccurrenceTrendAsync(
        string fingerprintKey, DateTime sinceUtc, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // The ISO-8601 occurred_at prefix "yyyy-MM-ddTHH" is itself chronologically
        // sortable and DateTime-parseable, so the hour bucket doubles as its own sort
        // key for the hour-by-hour trend.
        cmd.CommandText = """
            SELECT substr(occurred_at, 1, 13) AS hour_bucket, COUNT(*)
            FROM deviation_occurrences
            WHERE fingerprint_key = @key AND occurred_at >= @since
            GROUP BY hour_bucket
            ORDER BY hour_bucket ASC
            """;
        cmd.Parameters.AddWithValue("@key", fingerprintKey);
        // The bound is converted to UTC before formatting so that its text has the same "Z" form
        // as the UTC timestamps the service writes.
        cmd.Parameters.AddWithValue("@since", sinceUtc.ToUniversalTime().ToString("o"));

        var buckets = new List<DeviationOccurrenceBucket>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var hourBucket = reader.GetString(0);
            // Appending ":00:00Z" to a "yyyy-MM-ddTHH" bucket gives a full UTC timestamp for the
            // start of that hour; AssumeUniversal with AdjustToUniversal returns it with Kind Utc.
            if (!DateTime.TryParse(
                hourBucket + ":00:00Z",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                out var bucketStartUtc))
            {
                // Malformed bucket values are skipped rather than failing the whole query.
                _logger.LogWarning("Skipping unparseable occurrence bucket '{Bucket}'", hourBucket);
                continue;
            }

            // Hours with no occurrences produce no row, so the list is sparse rather than one
            // entry per hour since sinceUtc.
            buckets.Add(new DeviationOccurrenceBucket
            {
                HourStartUtc = bucketStartUtc,
                Count = reader.GetInt32(1)
            });
        }

        return buckets;
    }

    /// <inheritdoc />
    public async Task CloseInactiveFingerprintsAsync(DateTime cutoffTime, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // Only Open rows change, so Suppressed and already Closed fingerprints keep their status
        // and existing closed_at; last_seen_at is compared as text against the cutoff.
        cmd.CommandText = """
            UPDATE deviation_fingerprints
            SET status = 'Closed', closed_at = @now
            WHERE status = 'Open' AND last_seen_at < @cutoff
            """;
        cmd.Parameters.AddWithValue("@cutoff", cutoffTime.ToString("o"));
        // closed_at records when this statement ran, not the cutoff passed in.
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));

        // The affected-row count is used only for logging, and nothing is logged when zero rows
        // close.
        var affected = await cmd.ExecuteNonQueryAsync(ct);
        if (affected > 0)
        {
            _logger.LogInformation("Auto-closed {Count} inactive fingerprint(s)", affected);
        }
    }

    /// <inheritdoc />
    public async Task SuppressFingerprintAsync(string fingerprintKey, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // Only status changes: closed_at stays as it was, an unknown key updates zero rows without
        // error, and suppressed rows are skipped by the auto-close because it matches Open only.
        cmd.CommandText = """
            UPDATE deviation_fingerprints
            SET status = 'Suppressed'
            WHERE fingerprint_key = @key
            """;
        cmd.Parameters.AddWithValue("@key", fingerprintKey);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Columns are located by name, so the SELECT * column order does not matter; Enum.Parse and
    /// DateTime.Parse throw on stored text they don't recognise, and RoundtripKind restores the
    /// Kind encoded by the "o" format.
    /// </summary>
    private static DeviationFingerprint ReadFingerprint(SqliteDataReader reader)
    {
        return new DeviationFingerprint
        {
            FingerprintKey = reader.GetString(reader.GetOrdinal("fingerprint_key")),
            InterfaceId = reader.GetString(reader.GetOrdinal("interface_id")),
            Type = Enum.Parse<DeviationType>(reader.GetString(reader.GetOrdinal("deviation_type"))),
            FieldPath = reader.GetString(reader.GetOrdinal("field_path")),
            Severity = Enum.Parse<DeviationSeverity>(reader.GetString(reader.GetOrdinal("severity"))),
            Description = reader.GetString(reader.GetOrdinal("description")),
            ExpectedPattern = reader.IsDBNull(reader.GetOrdinal("expected_pattern")) ? null : reader.GetString(reader.GetOrdinal("expected_pattern")),
            ObservedPattern = reader.IsDBNull(reader.GetOrdinal("observed_pattern")) ? null : reader.GetString(reader.GetOrdinal("observed_pattern")),
            Status = Enum.Parse<FingerprintStatus>(reader.GetString(reader.GetOrdinal("status"))),
            OccurrenceCount = reader.GetInt32(reader.GetOrdinal("occurrence_count")),
            FirstSeenAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("first_seen_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            LastSeenAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("last_seen_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            ClosedAt = reader.IsDBNull(reader.GetOrdinal("closed_at")) ? null : DateTime.Parse(reader.GetString(reader.GetOrdinal("closed_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            RemediationId = reader.IsDBNull(reader.GetOrdinal("remediation_id")) ? null : reader.GetString(reader.GetOrdinal("remediation_id"))
        };
    }

    /// <summary>
    /// Opens a connection, or hands back the shared one. The owned/shared split
    /// matters on disposal: disposing the shared connection would leave its
    /// other consumers with a dead connection.
    /// </summary>
    private async Task<ConnectionScope> OpenScopeAsync(CancellationToken ct)
    {
        // The shared connection is returned as is, without being opened, so the caller has to
        // supply it already open.
        if (_sharedConnection is not null)
            return new ConnectionScope(_sharedConnection, owned: false);

        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        return new ConnectionScope(conn, owned: true);
    }

    /// <summary>
    /// Pairs a connection with an ownership flag so that `await using` in every method disposes
    /// only a connection that OpenScopeAsync opened.
    /// </summary>
    private sealed class ConnectionScope : IAsyncDisposable
    {
        private readonly bool _owned;
        public SqliteConnection Connection { get; }

        public ConnectionScope(SqliteConnection connection, bool owned)
        {
            Connection = connection;
            _owned = owned;
        }

        public async ValueTask DisposeAsync()
        {
            // A shared connection is left open here, because its lifetime belongs to the code that
            // supplied it.
            if (_owned) await Connection.DisposeAsync();
        }
    }

    /// <summary>
    /// SQL schema script creating idempotent tables and supporting indexes for fingerprint persistence.
    /// </summary>
    private const string SchemaScript = """
        CREATE TABLE IF NOT EXISTS deviation_fingerprints (
            fingerprint_key     TEXT    NOT NULL PRIMARY KEY,
            interface_id        TEXT    NOT NULL,
            deviation_type      TEXT    NOT NULL,
            field_path          TEXT    NOT NULL,
            severity            TEXT    NOT NULL,
            description         TEXT    NOT NULL,
            expected_pattern    TEXT,
            observed_pattern    TEXT,
            status              TEXT    NOT NULL DEFAULT 'Open',
            occurrence_count    INTEGER NOT NULL DEFAULT 1,
            first_seen_at       TEXT    NOT NULL,
            last_seen_at        TEXT    NOT NULL,
            closed_at           TEXT,
            remediation_id      TEXT
        );

        CREATE TABLE IF NOT EXISTS deviation_occurrences (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            fingerprint_key TEXT    NOT NULL REFERENCES deviation_fingerprints(fingerprint_key),
            message_id      TEXT,
            occurred_at     TEXT    NOT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_fingerprints_interface_status
            ON deviation_fingerprints (interface_id, status);

        CREATE INDEX IF NOT EXISTS idx_fingerprints_last_seen
            ON deviation_fingerprints (last_seen_at);

        CREATE INDEX IF NOT EXISTS idx_occurrences_fingerprint
            ON deviation_occurrences (fingerprint_key);
        """;
}
