/*
 * Persists per-interface traffic baselines to SQLite in two tables: one metadata row per
 * interface, plus one row for each (day-of-week, hour) bucket. Nothing else creates the tables, so
 * InitializeAsync must run before any save or read. Every public method gets its connection from
 * OpenScopeAsync, which either reuses the shared connection or opens and configures a fresh one
 * that is disposed when the scope ends. A save replaces an interface's metadata and all of its
 * buckets in one transaction. A read rebuilds the InterfaceBaseline from the metadata row and its
 * bucket rows, or returns null when no metadata row exists.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence;

// The SQLite twin of BaselineRepository: a SqliteConnection cannot open Postgres, so this gives
// baselines a store to persist to outside Postgres mode.
//
// LAZY SCHEMA CREATION: the CREATE TABLE scripts run on explicit request — InitializeAsync —
// rather than at construction or on every read/write.
//
// Lifetime discipline: open → use → close per method rather than holding one long-lived connection,
// unless a shared connection was handed in, which is used as-is and never disposed here.
//
// PRIVACY: baselines hold stats keyed by hour-of-week only — InterfaceId, never
// PatientIdentifier — so what SaveBaselineAsync is handed is already what it stores.
public sealed class BaselineSqliteRepository : IBaselineRepository
{
    /// <summary>
    /// Left empty by the shared-connection constructor; it is read only when _sharedConnection is
    /// null.
    /// </summary>
    private readonly string _connectionString;
    private readonly SqliteConnection? _sharedConnection;
    private readonly ILogger<BaselineSqliteRepository> _logger;

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so the script can be rerun safely. The bucket index is
    /// not unique, which is why SaveBaselineAsync deletes old rows before inserting. interface_id
    /// is the metadata primary key, and the ON CONFLICT upsert depends on that.
    /// </summary>
    private const string SchemaScript = """
        CREATE TABLE IF NOT EXISTS loft_baselines (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            interface_id TEXT NOT NULL,
            day_of_week INTEGER NOT NULL,
            hour INTEGER NOT NULL,
            volume_mean REAL NOT NULL,
            volume_stddev REAL NOT NULL,
            error_rate_mean REAL NOT NULL,
            error_rate_stddev REAL NOT NULL,
            sample_count INTEGER NOT NULL,
            computed_at TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_loft_baselines_interface
            ON loft_baselines(interface_id, day_of_week, hour);

        CREATE TABLE IF NOT EXISTS loft_baseline_metadata (
            interface_id TEXT PRIMARY KEY,
            is_valid INTEGER NOT NULL DEFAULT 0,
            data_point_count INTEGER NOT NULL,
            window_start TEXT NOT NULL,
            window_end TEXT NOT NULL,
            computed_at TEXT NOT NULL
        );
        """;

    /// <summary>
    /// Each method call opens its own connection from this string and closes it when the call ends.
    /// </summary>
    public BaselineSqliteRepository(string connectionString, ILogger<BaselineSqliteRepository> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// The caller keeps ownership of this connection and its lifetime.
    /// </summary>
    public BaselineSqliteRepository(SqliteConnection sharedConnection, ILogger<BaselineSqliteRepository> logger)
    {
        _connectionString = string.Empty;
        _sharedConnection = sharedConnection;
        _logger = logger;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using (var cmd = scope.Connection.CreateCommand())
        {
            cmd.CommandText = SchemaScript;
            // The whole schema script runs as a single command, and Microsoft.Data.Sqlite executes
            // each statement in the text in turn.
            await cmd.ExecuteNonQueryAsync(ct);
        }

        _logger.LogDebug("Baseline SQLite schema initialized");
    }

    public async Task SaveBaselineAsync(InterfaceBaseline baseline, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        var conn = scope.Connection;
        // BeginTransactionAsync is typed as DbTransaction, so it is cast to SqliteTransaction to
        // set it on SqliteCommand.Transaction.
        await using var transaction = await conn.BeginTransactionAsync(ct) as SqliteTransaction
            ?? throw new InvalidOperationException("Expected SqliteTransaction");

        try
        {
            // Upsert metadata.
            await using (var cmd = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite rejects a command on a connection with a pending
                // transaction unless the command is enlisted, so each command sets Transaction.
                cmd.Transaction = transaction;
                cmd.CommandText = """
                    INSERT INTO loft_baseline_metadata
                        (interface_id, is_valid, data_point_count, window_start, window_end, computed_at)
                    VALUES
                        (@interface_id, @is_valid, @data_point_count, @window_start, @window_end, @computed_at)
                    ON CONFLICT(interface_id) DO UPDATE SET
                        is_valid = excluded.is_valid,
                        data_point_count = excluded.data_point_count,
                        window_start = excluded.window_start,
                        window_end = excluded.window_end,
                        computed_at = excluded.computed_at;
                    """;
                cmd.Parameters.AddWithValue("@interface_id", baseline.InterfaceId);
                // SQLite has no boolean type; GetBaselineAsync reads this back as "!= 0".
                cmd.Parameters.AddWithValue("@is_valid", baseline.IsValid ? 1 : 0);
                cmd.Parameters.AddWithValue("@data_point_count", baseline.DataPointCount);
                // The "O" format keeps the fractional seconds and the DateTimeKind marker, which
                // ReadInstant restores with RoundtripKind.
                cmd.Parameters.AddWithValue("@window_start", baseline.WindowStart.ToString("O"));
                cmd.Parameters.AddWithValue("@window_end", baseline.WindowEnd.ToString("O"));
                cmd.Parameters.AddWithValue("@computed_at", baseline.ComputedAt.ToString("O"));
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // Delete old baseline rows for this interface.
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Clearing the old buckets first means a bucket absent from the new baseline
                // leaves no stale row behind. It also means a repeated save does not duplicate
                // rows.
                cmd.CommandText = "DELETE FROM loft_baselines WHERE interface_id = @interface_id;";
                cmd.Parameters.AddWithValue("@interface_id", baseline.InterfaceId);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // Insert new hourly baseline rows.
            await using var insertCmd = conn.CreateCommand();
            insertCmd.Transaction = transaction;
            insertCmd.CommandText = """
                INSERT INTO loft_baselines
                    (interface_id, day_of_week, hour, volume_mean, volume_stddev,
                     error_rate_mean, error_rate_stddev, sample_count, computed_at)
                VALUES
                    (@interface_id, @dow, @hour, @vol_mean, @vol_stddev,
                     @err_mean, @err_stddev, @sample_count, @computed_at);
                """;

            // AllBuckets is keyed by (dayOfWeek, hour). If it is empty, the metadata is still
            // written and the interface ends up with no bucket rows.
            foreach (var ((dow, hour), stats) in baseline.AllBuckets)
            {
                // The same command is reused for every bucket, so its parameters are cleared
                // before each row is bound again.
                insertCmd.Parameters.Clear();
                insertCmd.Parameters.AddWithValue("@interface_id", baseline.InterfaceId);
                insertCmd.Parameters.AddWithValue("@dow", dow);
                insertCmd.Parameters.AddWithValue("@hour", hour);
                insertCmd.Parameters.AddWithValue("@vol_mean", stats.VolumeMean);
                insertCmd.Parameters.AddWithValue("@vol_stddev", stats.VolumeStdDev);
                insertCmd.Parameters.AddWithValue("@err_mean", stats.ErrorRateMean);
                insertCmd.Parameters.AddWithValue("@err_stddev", stats.ErrorRateStdDev);
                insertCmd.Parameters.AddWithValue("@sample_count", stats.SampleCount);
                // Every bucket row gets the baseline's ComputedAt, so it matches the metadata row.
                insertCmd.Parameters.AddWithValue("@computed_at", baseline.ComputedAt.ToString("O"));
                await insertCmd.ExecuteNonQueryAsync(ct);
            }

            // The commit runs only after every bucket has been inserted. Any failure before it
            // rolls back the upsert and the delete as well, so the previous baseline stays intact.
            await transaction.CommitAsync(ct);
            _logger.LogDebug("Saved baseline for {InterfaceId} ({BucketCount} buckets)",
                baseline.InterfaceId, baseline.AllBuckets.Count);
        }
        catch
        {
            // Rolls back, then rethrows the original exception so the caller still sees the
            // failure.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<InterfaceBaseline?> GetBaselineAsync(string interfaceId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        var conn = scope.Connection;
        // Load metadata.
        BaselineMetadataRow? meta = null;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT is_valid, data_point_count, window_start, window_end, computed_at
                FROM loft_baseline_metadata
                WHERE interface_id = @interface_id;
                """;
            cmd.Parameters.AddWithValue("@interface_id", interfaceId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // interface_id is the primary key, so there is at most one row and a single ReadAsync
            // is enough.
            if (await reader.ReadAsync(ct))
            {
                meta = new BaselineMetadataRow(
                    IsValid: reader.GetInt32(0) != 0,
                    DataPointCount: reader.GetInt32(1),
                    WindowStart: ReadInstant(reader.GetString(2)),
                    WindowEnd: ReadInstant(reader.GetString(3)),
                    ComputedAt: ReadInstant(reader.GetString(4)));
            }
        }

        // Without metadata there is no baseline, even if stray bucket rows exist for this id.
        if (meta == null)
            return null;

        // Load hourly buckets.
        var buckets = new Dictionary<(int, int), HourlyBaselineStats>(7 * 24);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT day_of_week, hour, volume_mean, volume_stddev,
                       error_rate_mean, error_rate_stddev, sample_count
                FROM loft_baselines
                WHERE interface_id = @interface_id;
                """;
            cmd.Parameters.AddWithValue("@interface_id", interfaceId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var dow = reader.GetInt32(0);
                var hour = reader.GetInt32(1);
                // The indexer is used rather than Add, so a repeated (dow, hour) overwrites the
                // earlier row instead of throwing.
                buckets[(dow, hour)] = new HourlyBaselineStats(
                    VolumeMean: reader.GetDouble(2),
                    VolumeStdDev: reader.GetDouble(3),
                    ErrorRateMean: reader.GetDouble(4),
                    ErrorRateStdDev: reader.GetDouble(5),
                    SampleCount: reader.GetInt32(6));
            }
        }

        // When metadata exists but there are no bucket rows, this returns a baseline with an empty
        // AllBuckets.
        return new InterfaceBaseline(
            InterfaceId: interfaceId,
            ComputedAt: meta.ComputedAt,
            IsValid: meta.IsValid,
            DataPointCount: meta.DataPointCount,
            WindowStart: meta.WindowStart,
            WindowEnd: meta.WindowEnd,
            AllBuckets: buckets);
    }

    public async Task<IReadOnlyList<string>> GetAllInterfaceIdsAsync(CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // Only metadata rows are listed, so an id with bucket rows alone never appears here.
        // Results come back in ascending interface_id order.
        cmd.CommandText = "SELECT interface_id FROM loft_baseline_metadata ORDER BY interface_id;";
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var ids = new List<string>();
        while (await reader.ReadAsync(ct))
            ids.Add(reader.GetString(0));
        return ids;
    }

    // Round-trip helper for the ISO-8601 ("O") timestamps written by SaveBaselineAsync.
    private static DateTime ReadInstant(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Removes both the buckets and the metadata in one transaction, so a failure cannot leave one
    /// without the other. An unknown id deletes nothing and still commits.
    /// </summary>
    public async Task DeleteBaselineAsync(string interfaceId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        var conn = scope.Connection;
        await using var transaction = await conn.BeginTransactionAsync(ct) as SqliteTransaction
            ?? throw new InvalidOperationException("Expected SqliteTransaction");

        try
        {
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "DELETE FROM loft_baselines WHERE interface_id = @id;";
                cmd.Parameters.AddWithValue("@id", interfaceId);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "DELETE FROM loft_baseline_metadata WHERE interface_id = @id;";
                cmd.Parameters.AddWithValue("@id", interfaceId);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            await transaction.CommitAsync(ct);
        }
        catch
        {
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    // --- Helpers ---

    // A shared connection is used as-is; otherwise a fresh connection is opened, set to WAL with a
    // 5 s busy timeout, and disposed with the scope.
    private async ValueTask<ConnectionScope> OpenScopeAsync(CancellationToken ct)
    {
        // Marked as not owned, so disposing the scope leaves the shared connection open.
        if (_sharedConnection != null)
            return new ConnectionScope(_sharedConnection, owned: false);

        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var pragma = conn.CreateCommand();
        // WAL lets readers run alongside a writer. busy_timeout makes a locked database wait up to
        // 5000 ms before failing instead of erroring immediately. Both settings apply to each
        // freshly opened connection.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
        await pragma.ExecuteNonQueryAsync(ct);
        return new ConnectionScope(conn, owned: true);
    }

    /// <summary>
    /// This wrapper lets every method write the same "await using" whether the connection is shared
    /// or freshly opened.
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
            // Only connections opened by OpenScopeAsync are disposed here; a shared connection
            // passes through untouched.
            if (_owned)
                await Connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Holds the parsed metadata columns until the bucket query finishes and the InterfaceBaseline
    /// can be built.
    /// </summary>
    private record BaselineMetadataRow(
        bool IsValid,
        int DataPointCount,
        DateTime WindowStart,
        DateTime WindowEnd,
        DateTime ComputedAt);
}
