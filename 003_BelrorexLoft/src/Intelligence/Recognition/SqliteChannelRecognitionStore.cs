/*
 * Persists per-interface channel recognition state in a SQLite table with one row per interface
 * id, offering single reads, upserts and a newest-first listing. InitializeAsync must run first to
 * create the table and its index, which the other methods take as given. Each operation gets its
 * connection through OpenScopeAsync: it either borrows a caller-supplied connection or opens one
 * from the connection string and closes it when the operation ends. Status is stored as its enum
 * name and timestamps as round-trip text, and MapRow converts rows back.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence.Recognition;

/// <summary>
/// SQLite-backed recognition state store. Creates its own table if it doesn't exist.
/// </summary>
public sealed class SqliteChannelRecognitionStore : IChannelRecognitionStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Set only by the second constructor. Whether it is null decides in OpenScopeAsync if
    /// connections are borrowed or opened and owned.
    /// </summary>
    private readonly SqliteConnection? _sharedConnection;
    private readonly ILogger<SqliteChannelRecognitionStore> _logger;

    /// <summary>
    /// IF NOT EXISTS makes the script idempotent, so InitializeAsync can run on every start against
    /// an existing database. The index on last_observed_at backs the ORDER BY in ListAsync.
    /// </summary>
    private const string SchemaScript = """
        CREATE TABLE IF NOT EXISTS channel_recognition (
            interface_id       TEXT PRIMARY KEY,
            status             TEXT NOT NULL,
            detected_vendor    TEXT,
            detected_standard  TEXT,
            confidence         REAL,
            matched_profile    TEXT,
            messages_observed  INTEGER NOT NULL,
            first_observed_at  TEXT NOT NULL,
            last_detected_at   TEXT,
            last_observed_at   TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_channel_recognition_last_observed
            ON channel_recognition(last_observed_at);
        """;

    public SqliteChannelRecognitionStore(string connectionString, ILogger<SqliteChannelRecognitionStore> logger)
    {
        _connectionString = connectionString;
        // Null selects a fresh connection per operation, opened from _connectionString.
        _sharedConnection = null;
        _logger = logger;
    }

    /// <summary>Create with an externally managed connection.</summary>
    public SqliteChannelRecognitionStore(SqliteConnection sharedConnection, ILogger<SqliteChannelRecognitionStore> logger)
    {
        // OpenScopeAsync never reads the connection string while a shared connection is set. The
        // shared connection is used as given, so its owner must open it beforehand and dispose it
        // afterwards.
        _connectionString = string.Empty;
        _sharedConnection = sharedConnection;
        _logger = logger;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Await-using releases in reverse order, so the command is disposed before an owned
        // connection closes.
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = SchemaScript;
        await cmd.ExecuteNonQueryAsync(ct);
        _logger.LogDebug("Channel recognition SQLite schema initialized");
    }

    public async Task<ChannelRecognitionState?> GetAsync(string interfaceId, CancellationToken cancellationToken = default)
    {
        await using var scope = await OpenScopeAsync(cancellationToken);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT interface_id, status, detected_vendor, detected_standard, confidence,
                   matched_profile, messages_observed, first_observed_at, last_detected_at, last_observed_at
            FROM channel_recognition
            WHERE interface_id = @interfaceId
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@interfaceId", interfaceId);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // No row means this interface was never upserted, and null is returned instead of a
        // default state.
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        return MapRow(reader);
    }

    public async Task UpsertAsync(ChannelRecognitionState state, CancellationToken cancellationToken = default)
    {
        await using var scope = await OpenScopeAsync(cancellationToken);
        await using var cmd = scope.Connection.CreateCommand();
        // INSERT OR REPLACE swaps the whole row keyed by interface_id. Callers must pass the
        // complete state, including the original FirstObservedAt, or the stored value is
        // overwritten.
        cmd.CommandText = """
            INSERT OR REPLACE INTO channel_recognition
                (interface_id, status, detected_vendor, detected_standard, confidence,
                 matched_profile, messages_observed, first_observed_at, last_detected_at, last_observed_at)
            VALUES
                (@interfaceId, @status, @detectedVendor, @detectedStandard, @confidence,
                 @matchedProfile, @messagesObserved, @firstObservedAt, @lastDetectedAt, @lastObservedAt)
            """;

        cmd.Parameters.AddWithValue("@interfaceId", state.InterfaceId);
        // The enum name is stored as text and parsed back with Enum.Parse in MapRow. Renaming a
        // member therefore makes existing rows fail to load with an exception.
        cmd.Parameters.AddWithValue("@status", state.Status.ToString());
        // Null optionals are converted to DBNull, which is what the parameter needs to write SQL
        // NULL.
        cmd.Parameters.AddWithValue("@detectedVendor", (object?)state.DetectedVendor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@detectedStandard", (object?)state.DetectedStandard ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@confidence", state.Confidence.HasValue ? state.Confidence.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@matchedProfile", (object?)state.MatchedProfile ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@messagesObserved", state.MessagesObserved);
        // The "o" format writes ISO 8601 with fractional seconds and the offset. MapRow parses it
        // with RoundtripKind, which restores the same instant and offset.
        cmd.Parameters.AddWithValue("@firstObservedAt", state.FirstObservedAt.ToString("o"));
        cmd.Parameters.AddWithValue("@lastDetectedAt", state.LastDetectedAt?.ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@lastObservedAt", state.LastObservedAt.ToString("o"));

        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ChannelRecognitionState>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var scope = await OpenScopeAsync(cancellationToken);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT interface_id, status, detected_vendor, detected_standard, confidence,
                   matched_profile, messages_observed, first_observed_at, last_detected_at, last_observed_at
            FROM channel_recognition
            ORDER BY last_observed_at DESC
            """;

        var rows = new List<ChannelRecognitionState>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(MapRow(reader));
        }

        return rows;
    }

    /// <summary>
    /// Columns are found by name, so the order of the SELECT lists does not matter. Each nullable
    /// column is checked with IsDBNull before it is read, while NOT NULL columns are read directly.
    /// </summary>
    private static ChannelRecognitionState MapRow(SqliteDataReader reader) => new()
    {
        InterfaceId = reader.GetString(reader.GetOrdinal("interface_id")),
        Status = Enum.Parse<ChannelRecognitionStatus>(reader.GetString(reader.GetOrdinal("status"))),
        DetectedVendor = reader.IsDBNull(reader.GetOrdinal("detected_vendor")) ? null : reader.GetString(reader.GetOrdinal("detected_vendor")),
        DetectedStandard = reader.IsDBNull(reader.GetOrdinal("detected_standard")) ? null : reader.GetString(reader.GetOrdinal("detected_standard")),
        Confidence = reader.IsDBNull(reader.GetOrdinal("confidence")) ? null : reader.GetDouble(reader.GetOrdinal("confidence")),
        MatchedProfile = reader.IsDBNull(reader.GetOrdinal("matched_profile")) ? null : reader.GetString(reader.GetOrdinal("matched_profile")),
        MessagesObserved = reader.GetInt32(reader.GetOrdinal("messages_observed")),
        FirstObservedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("first_observed_at")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        LastDetectedAt = reader.IsDBNull(reader.GetOrdinal("last_detected_at"))
            ? null
            : DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("last_detected_at")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        LastObservedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("last_observed_at")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
    };

    /// <summary>
    /// Opens only connections it creates. A shared connection is handed back in whatever state its
    /// owner left it.
    /// </summary>
    private async Task<ConnectionScope> OpenScopeAsync(CancellationToken ct)
    {
        if (_sharedConnection is not null)
            return new ConnectionScope(_sharedConnection, owned: false);

        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        return new ConnectionScope(conn, owned: true);
    }

    /// <summary>
    /// The owned flag limits disposal to connections this store opened. A shared connection stays
    /// open for later calls and for its owner.
    /// </summary>
    private sealed class ConnectionScope(SqliteConnection connection, bool owned) : IAsyncDisposable
    {
        public SqliteConnection Connection { get; } = connection;

        public async ValueTask DisposeAsync()
        {
            if (owned)
                await Connection.DisposeAsync();
        }
    }
}
