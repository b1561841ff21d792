using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Data.Migrations;

/// <summary>
/// Manages SQLite schema versioning via a simple migrations table.
/// </summary>
public sealed class SqliteMigrationRunner
{
    private readonly string _connectionString;
    private readonly ILogger _logger;

    public SqliteMigrationRunner(string connectionString, ILogger logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    public async Task RunMigrationsAsync()
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // Enable WAL mode and busy timeout
        await using var pragmaCmd = connection.CreateCommand();
        // WAL mode is stored in the database file, while busy_timeout and foreign_keys apply only
        // to this connection. The busy timeout makes a locked database wait up to 5000 ms before
        // an error is raised.
        pragmaCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
        await pragmaCmd.ExecuteNonQueryAsync();

        // Ensure migrations table exists
        await EnsureMigrationTableAsync(connection);

        // Get applied migrations
        var applied = await GetAppliedMigrationsAsync(connection);

        // Apply pending migrations
        foreach (var (name, sql) in Migrations)
        {
            // The set uses the default case-sensitive comparer, so a name must match its stored
            // row exactly to be skipped.
            if (applied.Contains(name))
            {
                _logger.LogDebug("Migration {Name} already applied, skipping", name);
                continue;
            }

            _logger.LogInformation("Applying SQLite migration: {Name}", name);
            // The script and its tracking row commit together. If either fails, neither remains,
            // and the next call tries the same migration again.
            await using var tx = await connection.BeginTransactionAsync();
            try
            {
                await using var cmd = connection.CreateCommand();
                // BeginTransactionAsync returns a DbTransaction, so a cast is needed.
                // Microsoft.Data.Sqlite rejects a command that lacks the connection's active
                // transaction.
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync();

                await using var recordCmd = connection.CreateCommand();
                recordCmd.Transaction = (SqliteTransaction)tx;
                recordCmd.CommandText = "INSERT INTO _loft_migrations (name, applied_at) VALUES (@name, @appliedAt)";
                recordCmd.Parameters.AddWithValue("@name", name);
                // Stored as round-trip ISO 8601 text, which sorts in time order as plain strings.
                recordCmd.Parameters.AddWithValue("@appliedAt", DateTime.UtcNow.ToString("O"));
                await recordCmd.ExecuteNonQueryAsync();

                await tx.CommitAsync();
                _logger.LogInformation("Migration {Name} applied successfully", name);
            }
            catch
            {
                // Rethrowing ends the foreach, so no later migration is attempted after a failure.
                await tx.RollbackAsync();
                throw;
            }
        }
    }

    private static async Task EnsureMigrationTableAsync(SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS _loft_migrations (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL UNIQUE,
                applied_at TEXT NOT NULL
            )
            """;
        // IF NOT EXISTS lets this statement run on each call without failing once the table
        // exists. The UNIQUE constraint on name rejects a second record of the same migration.
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task<HashSet<string>> GetAppliedMigrationsAsync(SqliteConnection connection)
    {
        var applied = new HashSet<string>();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT name FROM _loft_migrations ORDER BY id";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            applied.Add(reader.GetString(0));
        }
        return applied;
    }

    /// <summary>
    /// Each entry pairs a name with its SQL. Array order is application order, so new entries go at
    /// the end with names not used before.
    /// </summary>
    private static readonly (string, string)[] Migrations =
    {
        ("001_InitialSchema", InitialSchemaSql),
    };

    /// <summary>
    /// All statements run in one ExecuteNonQueryAsync call inside the migration's transaction.
    /// Because every statement uses IF NOT EXISTS, the script also succeeds when the tables exist
    /// but no tracking row does. The metrics tables key rows by (interface_id, bucket), giving one
    /// row per interface per bucket. They have no foreign key, so deleting an interface cascades to
    /// messages, their validation errors and alerts, but not to the metrics rows. The hourly table
    /// has no messages_warned column.
    /// </summary>
    private const string InitialSchemaSql = """
        CREATE TABLE IF NOT EXISTS loft_interfaces (
            id TEXT PRIMARY KEY,
            org_id TEXT NOT NULL,
            name TEXT NOT NULL,
            directory_path TEXT NOT NULL,
            vendor_profile TEXT,
            status TEXT NOT NULL DEFAULT 'unknown',
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS loft_messages (
            id TEXT PRIMARY KEY,
            interface_id TEXT NOT NULL,
            file_path TEXT NOT NULL,
            message_type TEXT,
            validation_status TEXT NOT NULL,
            error_count INTEGER NOT NULL DEFAULT 0,
            warning_count INTEGER NOT NULL DEFAULT 0,
            processing_time_ms INTEGER,
            received_at TEXT NOT NULL,
            FOREIGN KEY (interface_id) REFERENCES loft_interfaces(id) ON DELETE CASCADE
        );
        CREATE INDEX IF NOT EXISTS idx_loft_messages_interface ON loft_messages(interface_id);
        CREATE INDEX IF NOT EXISTS idx_loft_messages_received ON loft_messages(received_at);
        CREATE INDEX IF NOT EXISTS idx_loft_messages_status ON loft_messages(validation_status);

        CREATE TABLE IF NOT EXISTS loft_validation_errors (
            id TEXT PRIMARY KEY,
            message_id TEXT NOT NULL,
            severity TEXT NOT NULL,
            code TEXT,
            location TEXT,
            description TEXT NOT NULL,
            created_at TEXT NOT NULL,
            FOREIGN KEY (message_id) REFERENCES loft_messages(id) ON DELETE CASCADE
        );

        CREATE TABLE IF NOT EXISTS loft_alerts (
            id TEXT PRIMARY KEY,
            interface_id TEXT NOT NULL,
            org_id TEXT NOT NULL,
            severity TEXT NOT NULL,
            alert_type TEXT NOT NULL,
            summary TEXT NOT NULL,
            details TEXT,
            acknowledged INTEGER NOT NULL DEFAULT 0,
            acknowledged_by TEXT,
            acknowledged_at TEXT,
            created_at TEXT NOT NULL,
            FOREIGN KEY (interface_id) REFERENCES loft_interfaces(id) ON DELETE CASCADE
        );
        CREATE INDEX IF NOT EXISTS idx_loft_alerts_org ON loft_alerts(org_id);
        CREATE INDEX IF NOT EXISTS idx_loft_alerts_created ON loft_alerts(created_at);

        CREATE TABLE IF NOT EXISTS loft_metrics_1m (
            interface_id TEXT NOT NULL,
            bucket TEXT NOT NULL,
            messages_total INTEGER NOT NULL DEFAULT 0,
            messages_passed INTEGER NOT NULL DEFAULT 0,
            messages_failed INTEGER NOT NULL DEFAULT 0,
            messages_warned INTEGER NOT NULL DEFAULT 0,
            avg_processing_ms REAL,
            PRIMARY KEY (interface_id, bucket)
        );

        CREATE TABLE IF NOT EXISTS loft_metrics_1h (
            interface_id TEXT NOT NULL,
            bucket TEXT NOT NULL,
            messages_total INTEGER NOT NULL DEFAULT 0,
            messages_passed INTEGER NOT NULL DEFAULT 0,
            messages_failed INTEGER NOT NULL DEFAULT 0,
            avg_processing_ms REAL,
            PRIMARY KEY (interface_id, bucket)
        );
        """;
}
