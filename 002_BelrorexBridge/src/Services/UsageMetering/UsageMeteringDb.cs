/*
 * Owns the local SQLite file that stores usage events, tool usage counters, daily aggregates, sync
 * state and license cache, and hands out opened connections. The first OpenConnectionAsync call
 * runs a one-time migration under a semaphore: create missing tables, add columns older files
 * lack, then create indexes that depend on those columns. Each returned connection has WAL
 * journaling and a 5-second busy timeout set, and the caller owns and disposes it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Belrorex.Bridge.Services.UsageMetering;

public sealed class UsageMeteringDb : IDisposable
{
    private readonly string _connectionString;
    private readonly ILogger<UsageMeteringDb> _logger;
    /// <summary>
    /// Set only after the whole migration succeeds, so a failed initialization is retried on the
    /// next open.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    private const string MigrationSql = """
        CREATE TABLE IF NOT EXISTS usage_events (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            timestamp TEXT NOT NULL,
            event_type TEXT NOT NULL,
            count INTEGER NOT NULL DEFAULT 1,
            metadata TEXT,
            device_id TEXT,
            idempotency_key TEXT
        );
        CREATE INDEX IF NOT EXISTS idx_usage_events_timestamp ON usage_events(timestamp);
        CREATE INDEX IF NOT EXISTS idx_usage_events_type ON usage_events(event_type);

        -- Per-tool agent-harness counters (H-§5.3 falsifiability). Enumerated
        -- dimensions ONLY: no metadata/content/args column exists by design, so a
        -- counter can never carry message content or argument values (no-PHI by
        -- construction). kind ∈ ('call','describe'); outcome ∈
        -- ('success','arg_error','error'). Recorded only under explicit telemetry
        -- consent (ConsentToolUsageGate); off by default for every tier.
        CREATE TABLE IF NOT EXISTS tool_usage_events (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            timestamp TEXT NOT NULL,
            session_id TEXT NOT NULL,
            tool_name TEXT NOT NULL,
            kind TEXT NOT NULL,
            outcome TEXT NOT NULL,
            device_id TEXT
        );
        CREATE INDEX IF NOT EXISTS idx_tool_usage_session ON tool_usage_events(session_id);
        CREATE INDEX IF NOT EXISTS idx_tool_usage_tool ON tool_usage_events(tool_name);
        CREATE INDEX IF NOT EXISTS idx_tool_usage_kind ON tool_usage_events(kind);
        CREATE INDEX IF NOT EXISTS idx_tool_usage_window ON tool_usage_events(timestamp, tool_name, kind);

        CREATE TABLE IF NOT EXISTS usage_daily_aggregates (
            date TEXT NOT NULL,
            event_type TEXT NOT NULL,
            total_count INTEGER NOT NULL DEFAULT 0,
            metadata_summary TEXT,
            device_id TEXT,
            PRIMARY KEY (date, event_type)
        );

        CREATE TABLE IF NOT EXISTS sync_state (
            key TEXT PRIMARY KEY,
            value TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS license_cache (
            key TEXT PRIMARY KEY DEFAULT 'default',
            tier TEXT,
            features TEXT,
            expires TEXT,
            last_check TEXT,
            last_cloud_contact TEXT,
            valid INTEGER NOT NULL DEFAULT 1
        );
        """;

    /// <summary>
    /// Kept apart from MigrationSql because these indexes name device_id and idempotency_key, which
    /// an older usage_events table gains only after EnsureColumnAsync runs. The unique index is
    /// partial: any number of rows may have a null key, while a repeated non-null key is rejected.
    /// </summary>
    private const string PostMigrationIndexSql = """
        CREATE INDEX IF NOT EXISTS idx_usage_events_cap
            ON usage_events(event_type, device_id, timestamp);
        CREATE UNIQUE INDEX IF NOT EXISTS idx_usage_events_idempotency
            ON usage_events(idempotency_key)
            WHERE idempotency_key IS NOT NULL;
        """;

    public UsageMeteringDb(ILogger<UsageMeteringDb> logger)
        : this(DefaultConnectionString(), logger)
    {
    }

    /// <summary>
    /// Lets code in the same assembly point the database at any connection string instead of the
    /// default file.
    /// </summary>
    internal UsageMeteringDb(string connectionString, ILogger<UsageMeteringDb> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    public string ConnectionString => _connectionString;

    /// <summary>
    /// Each call returns a new open connection, which the caller must dispose.
    /// </summary>
    public async Task<SqliteConnection> OpenConnectionAsync()
    {
        await EnsureInitializedAsync();
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        await using var pragmaCmd = connection.CreateCommand();
        // busy_timeout is per connection, so it is set on every connection; a locked database then
        // waits up to 5000 ms instead of failing at once.
        pragmaCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
        await pragmaCmd.ExecuteNonQueryAsync();

        return connection;
    }

    private async Task EnsureInitializedAsync()
    {
        // Fast path once initialized; the check repeats under the lock so concurrent first callers
        // migrate only once.
        if (_initialized) return;

        await _initLock.WaitAsync();
        try
        {
            if (_initialized) return;

            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            await using (var pragmaCmd = connection.CreateCommand())
            {
                pragmaCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
                await pragmaCmd.ExecuteNonQueryAsync();
            }

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = MigrationSql;
            await cmd.ExecuteNonQueryAsync();

            // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so columns added
            // later must be added here for files created earlier.
            await EnsureColumnAsync(connection, "usage_events", "device_id", "TEXT");
            await EnsureColumnAsync(connection, "usage_events", "idempotency_key", "TEXT");
            await EnsureColumnAsync(connection, "usage_daily_aggregates", "device_id", "TEXT");

            await using var postMigrationCmd = connection.CreateCommand();
            postMigrationCmd.CommandText = PostMigrationIndexSql;
            await postMigrationCmd.ExecuteNonQueryAsync();

            _logger.LogInformation("Usage metering database initialized");
            _initialized = true;
        }
        finally
        {
            _initLock.Release();
        }
    }

    private static string DefaultConnectionString()
    {
        var belrorexDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex");
        // SQLite creates the database file but not its folder, so the folder is created first.
        Directory.CreateDirectory(belrorexDir);
        return $"Data Source={Path.Combine(belrorexDir, "usage.db")}";
    }

    private static async Task EnsureColumnAsync(
        SqliteConnection connection, string table, string column, string type)
    {
        await using (var check = connection.CreateCommand())
        {
            check.CommandText = $"PRAGMA table_info({table})";
            await using (var reader = await check.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }
        }

        await using var alter = connection.CreateCommand();
        // Reached only when no matching column was found, so repeated initialization never adds a
        // column twice.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
        await alter.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only the lock is held by this class; connections are disposed by whoever opened them.
    /// </summary>
    public void Dispose() => _initLock.Dispose();
}
