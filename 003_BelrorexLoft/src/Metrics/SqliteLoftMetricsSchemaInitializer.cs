using Microsoft.Data.Sqlite;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// Creates the SQLite schema for the loft metrics database.
/// </summary>
internal static class SqliteLoftMetricsSchemaInitializer
{
    public static async Task ExecutePragmasAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();

        // WAL mode for concurrent reads during writes
        cmd.CommandText = "PRAGMA journal_mode=WAL";
        await cmd.ExecuteScalarAsync();

        // Synchronous=Normal is safe with WAL and much faster
        cmd.CommandText = "PRAGMA synchronous=NORMAL";
        await cmd.ExecuteNonQueryAsync();

        // 64MB cache for better hot-data performance
        cmd.CommandText = "PRAGMA cache_size=-64000";
        // A negative cache_size counts KiB rather than pages, so -64000 asks for 64000 KiB
        // whatever the page size is.
        await cmd.ExecuteNonQueryAsync();

        // MEMORY temp store — metrics don't need disk temp
        cmd.CommandText = "PRAGMA temp_store=MEMORY";
        await cmd.ExecuteNonQueryAsync();

        // Busy timeout for concurrent access
        cmd.CommandText = "PRAGMA busy_timeout=5000";
        // The value is in milliseconds, so a locked database is retried for up to 5 seconds before
        // the command fails with a busy error.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS or INSERT OR IGNORE, so running this again on an existing
    /// file changes nothing. For the same reason it never adds columns to tables that already
    /// exist.
    /// </summary>
    public static async Task CreateTablesAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();

        // id is an INTEGER PRIMARY KEY, so it aliases the rowid. SeedMetricsRowAsync inserts the
        // row with id 1.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_metrics (
                id INTEGER PRIMARY KEY,
                total_processed INTEGER NOT NULL DEFAULT 0,
                total_errors INTEGER NOT NULL DEFAULT 0,
                total_successes INTEGER NOT NULL DEFAULT 0,
                started_at TEXT NOT NULL,
                last_message_at TEXT,
                last_error_at TEXT
            )";
        await cmd.ExecuteNonQueryAsync();

        // alert_kind, interface_id and structured_details are nullable so
        // rows written before those columns existed stay valid.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_alerts (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                timestamp TEXT NOT NULL,
                severity TEXT NOT NULL,
                file_path TEXT,
                message_type TEXT,
                summary TEXT NOT NULL,
                error_count INTEGER DEFAULT 0,
                warning_count INTEGER DEFAULT 0,
                details TEXT,
                alert_kind TEXT,
                interface_id TEXT,
                structured_details TEXT
            )";
        await cmd.ExecuteNonQueryAsync();

        // The minute, hourly and daily tables share one shape. Their composite key allows one row
        // per bucket per interface, so a second plain INSERT for the same pair fails on the key,
        // and adding to a counter needs an update or an upsert.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_minute_metrics (
                minute_bucket TEXT NOT NULL,
                interface_id TEXT NOT NULL,
                messages_processed INTEGER NOT NULL DEFAULT 0,
                errors INTEGER NOT NULL DEFAULT 0,
                successes INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (minute_bucket, interface_id)
            )";
        await cmd.ExecuteNonQueryAsync();

        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_hourly_metrics (
                hour_bucket TEXT NOT NULL,
                interface_id TEXT NOT NULL DEFAULT '',
                messages_processed INTEGER NOT NULL DEFAULT 0,
                errors INTEGER NOT NULL DEFAULT 0,
                successes INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (hour_bucket, interface_id)
            )";
        await cmd.ExecuteNonQueryAsync();

        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_daily_metrics (
                day_bucket TEXT NOT NULL,
                interface_id TEXT NOT NULL,
                messages_processed INTEGER NOT NULL DEFAULT 0,
                errors INTEGER NOT NULL DEFAULT 0,
                successes INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (day_bucket, interface_id)
            )";
        await cmd.ExecuteNonQueryAsync();

        // Flow rows are split more finely than the bucket tables. The key is hour, interface,
        // source, standard and message class, so each combination of the four series fields has
        // its own row every hour.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_flow_hourly (
                hour_bucket TEXT NOT NULL,
                interface_id TEXT NOT NULL,
                source TEXT NOT NULL,
                standard TEXT NOT NULL,
                message_class TEXT NOT NULL,
                messages_processed INTEGER NOT NULL DEFAULT 0,
                errors INTEGER NOT NULL DEFAULT 0,
                successes INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (hour_bucket, interface_id, source, standard, message_class)
            )";
        await cmd.ExecuteNonQueryAsync();

        // This is the same series key as loft_flow_hourly, counted per day.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_flow_daily (
                day_bucket TEXT NOT NULL,
                interface_id TEXT NOT NULL,
                source TEXT NOT NULL,
                standard TEXT NOT NULL,
                message_class TEXT NOT NULL,
                messages_processed INTEGER NOT NULL DEFAULT 0,
                errors INTEGER NOT NULL DEFAULT 0,
                successes INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (day_bucket, interface_id, source, standard, message_class)
            )";
        await cmd.ExecuteNonQueryAsync();

        // There is one row per flow series, with no time bucket. Both timestamps are NOT NULL, so
        // the first insert for a series must supply first_seen_at and last_seen_at together.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_flow_last_seen (
                interface_id TEXT NOT NULL,
                source TEXT NOT NULL,
                standard TEXT NOT NULL,
                message_class TEXT NOT NULL,
                first_seen_at TEXT NOT NULL,
                last_seen_at TEXT NOT NULL,
                total_observed INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (interface_id, source, standard, message_class)
            )";
        await cmd.ExecuteNonQueryAsync();

        // Markers are keyed by a text marker_id. prior_version and prior_version_kind may be null,
        // while current_version and current_version_kind may not.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_change_v2_markers (
                marker_id TEXT PRIMARY KEY,
                observed_at TEXT NOT NULL,
                interface_id TEXT NOT NULL,
                subject_kind TEXT NOT NULL,
                subject_id TEXT NOT NULL,
                side TEXT NOT NULL,
                detection TEXT NOT NULL,
                prior_version TEXT,
                prior_version_kind TEXT,
                current_version TEXT NOT NULL,
                current_version_kind TEXT NOT NULL
            )";
        await cmd.ExecuteNonQueryAsync();

        // side is not part of the key, so a subject has one current row per interface and kind
        // whatever its side.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_change_v2_current (
                interface_id TEXT NOT NULL,
                subject_kind TEXT NOT NULL,
                subject_id TEXT NOT NULL,
                side TEXT NOT NULL,
                version TEXT NOT NULL,
                version_kind TEXT NOT NULL,
                observed_at TEXT NOT NULL,
                PRIMARY KEY (interface_id, subject_kind, subject_id)
            )";
        await cmd.ExecuteNonQueryAsync();

        // This table has the same key as loft_change_v2_current and records when a subject was
        // first refused.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_change_v2_refused (
                interface_id TEXT NOT NULL,
                subject_kind TEXT NOT NULL,
                subject_id TEXT NOT NULL,
                first_refused_at TEXT NOT NULL,
                PRIMARY KEY (interface_id, subject_kind, subject_id)
            )";
        await cmd.ExecuteNonQueryAsync();

        // This CommandText holds three statements, and Microsoft.Data.Sqlite runs them in order.
        // CHECK (singleton = 1) on the primary key limits the table to one row, and INSERT OR
        // IGNORE creates that row once without failing on later runs. The index's second column,
        // marker_id, orders markers that share the same observed_at.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_change_v2_storage_counts (
                singleton INTEGER PRIMARY KEY CHECK (singleton = 1),
                refusal_observations INTEGER NOT NULL DEFAULT 0,
                refusal_overflow_observations INTEGER NOT NULL DEFAULT 0,
                markers_pruned INTEGER NOT NULL DEFAULT 0
            );
            INSERT OR IGNORE INTO loft_change_v2_storage_counts(singleton) VALUES(1);
            CREATE INDEX IF NOT EXISTS idx_loft_change_v2_markers_retention
                ON loft_change_v2_markers(observed_at DESC, marker_id DESC);";
        await cmd.ExecuteNonQueryAsync();

        // observed_at is UNIQUE, so two passes cannot share a timestamp. A new pass starts with
        // complete = 0 and reason 'in-progress' unless the insert sets them. coverage_state uses
        // the same single-row pattern as the storage counts, and floor_at stays null until
        // something writes it.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_change_v2_coverage_passes (
                pass_id INTEGER PRIMARY KEY AUTOINCREMENT,
                observed_at TEXT NOT NULL UNIQUE,
                complete INTEGER NOT NULL DEFAULT 0,
                reason TEXT NOT NULL DEFAULT 'in-progress'
            );
            CREATE TABLE IF NOT EXISTS loft_change_v2_coverage_intervals (
                interface_id TEXT NOT NULL,
                started_at TEXT NOT NULL,
                through_at TEXT NOT NULL,
                inventory_digest TEXT NOT NULL,
                last_pass_id INTEGER NOT NULL,
                PRIMARY KEY (interface_id, started_at)
            );
            CREATE TABLE IF NOT EXISTS loft_change_v2_coverage_state (
                singleton INTEGER PRIMARY KEY CHECK (singleton = 1),
                floor_at TEXT
            );
            INSERT OR IGNORE INTO loft_change_v2_coverage_state(singleton) VALUES(1);";
        await cmd.ExecuteNonQueryAsync();

        // Acceptance tracking, bucketed per hour and per partner.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_acceptance_hourly (
                hour_bucket TEXT NOT NULL,
                interface_id TEXT NOT NULL,
                partner TEXT NOT NULL,
                standard TEXT NOT NULL,
                message_class TEXT NOT NULL,
                dispatched INTEGER NOT NULL DEFAULT 0,
                accepted INTEGER NOT NULL DEFAULT 0,
                accepted_with_warning INTEGER NOT NULL DEFAULT 0,
                partially_accepted INTEGER NOT NULL DEFAULT 0,
                errored INTEGER NOT NULL DEFAULT 0,
                rejected INTEGER NOT NULL DEFAULT 0,
                unclassified INTEGER NOT NULL DEFAULT 0,
                unacknowledged INTEGER NOT NULL DEFAULT 0,
                ack_latency_count INTEGER NOT NULL DEFAULT 0,
                ack_latency_total_ms INTEGER NOT NULL DEFAULT 0,
                ack_latency_max_ms INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (hour_bucket, interface_id, partner, standard, message_class)
            )";
        await cmd.ExecuteNonQueryAsync();

        // reason_code extends the loft_acceptance_hourly key, so each reason within a series and
        // hour keeps its own count.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_acceptance_reason_hourly (
                hour_bucket TEXT NOT NULL,
                interface_id TEXT NOT NULL,
                partner TEXT NOT NULL,
                standard TEXT NOT NULL,
                message_class TEXT NOT NULL,
                reason_code TEXT NOT NULL,
                count INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (hour_bucket, interface_id, partner, standard, message_class, reason_code)
            )";
        await cmd.ExecuteNonQueryAsync();

        // There is at most one pending entry per correlation id within an interface.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_acceptance_pending (
                interface_id TEXT NOT NULL,
                correlation_id TEXT NOT NULL,
                partner TEXT NOT NULL,
                standard TEXT NOT NULL,
                message_class TEXT NOT NULL,
                dispatched_at TEXT NOT NULL,
                PRIMARY KEY (interface_id, correlation_id)
            )";
        await cmd.ExecuteNonQueryAsync();

        // This index on dispatched_at lets queries filter or sort pending entries by dispatch time
        // without scanning the whole table.
        cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_acceptance_pending_dispatched_at ON loft_acceptance_pending(dispatched_at)";
        await cmd.ExecuteNonQueryAsync();

        // Per-(iface, partner, type) last-seen tracking, same pattern as
        // loft_flow_last_seen.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_acceptance_series (
                interface_id TEXT NOT NULL,
                partner TEXT NOT NULL,
                standard TEXT NOT NULL,
                message_class TEXT NOT NULL,
                first_seen_at TEXT NOT NULL,
                last_seen_at TEXT NOT NULL,
                total_dispatched INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (interface_id, partner, standard, message_class)
            )";
        await cmd.ExecuteNonQueryAsync();

        // New databases get every catch column here. The nullable columns near the end are the
        // ones the two loft_catches migrations add to files created before those columns existed.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS loft_catches (
                catch_id TEXT PRIMARY KEY,
                timestamp TEXT NOT NULL,
                category TEXT NOT NULL,
                severity TEXT NOT NULL,
                file_path TEXT,
                message_type TEXT,
                sending_application TEXT,
                error_count INTEGER NOT NULL DEFAULT 0,
                warning_count INTEGER NOT NULL DEFAULT 0,
                estimated_cost_cents INTEGER NOT NULL DEFAULT 0,
                root_cause TEXT,
                incumbent_path TEXT,
                alert_did_not_fire INTEGER,
                real_world_discovered_at TEXT,
                cost_basis TEXT,
                labor_basis_cents INTEGER,
                labor_loaded_rate_cents INTEGER,
                labor_ticket_hours REAL,
                labor_trace_hours REAL
            )";
        await cmd.ExecuteNonQueryAsync();
    }

    public static async Task MigrateAddInterfaceIdAsync(SqliteConnection connection)
    {
        // Older databases pre-date the interface_id column on the metrics
        // bucket tables. SQLite has no ADD COLUMN IF NOT EXISTS, hence the
        // PRAGMA table_info check.
        string[] tables = new[] { "loft_hourly_metrics", "loft_minute_metrics", "loft_daily_metrics" };

        // The three bucket tables are checked and altered one at a time, in array order.
        foreach (var table in tables)
        {
            using var infoCmd = connection.CreateCommand();
            infoCmd.CommandText = $"PRAGMA table_info({table})";
            using var reader = await infoCmd.ExecuteReaderAsync();
            var hasInterfaceId = false;
            while (await reader.ReadAsync())
            {
                // Column 1 of each table_info row is the column name, and it is compared
                // case-sensitively. The loop stops at the first match.
                if (reader.GetString(1) == "interface_id") { hasInterfaceId = true; break; }
            }

            // A table that does not exist returns no rows and would reach the ALTER, so
            // CreateTablesAsync must have run first.
            if (!hasInterfaceId)
            {
                using var alterCmd = connection.CreateCommand();
                // SQLite only allows a NOT NULL column to be added when it has a non-null default,
                // and every existing row takes that default.
                alterCmd.CommandText =
                    $"ALTER TABLE {table} ADD COLUMN interface_id TEXT NOT NULL DEFAULT ''";
                await alterCmd.ExecuteNonQueryAsync();
            }
        }
    }

    public static async Task MigrateAddAlertDiscriminatorAsync(SqliteConnection connection)
    {
        // loft_alerts gains nullable alert_kind / interface_id / structured_details
        // columns. Same PRAGMA table_info check as the interface_id migration
        // above — idempotent, safe to call on every startup.
        var existing = new HashSet<string>(StringComparer.Ordinal);

        // The whole column list is read into a set before any ALTER runs, and the reader is
        // disposed at the end of this block.
        using (var infoCmd = connection.CreateCommand())
        {
            infoCmd.CommandText = "PRAGMA table_info(loft_alerts)";
            using var reader = await infoCmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                existing.Add(reader.GetString(1));
            }
        }

        string[] addColumns = { "alert_kind", "interface_id", "structured_details" };

        foreach (var column in addColumns)
        {
            // Columns that already exist are skipped one by one, so a file that has only some of
            // the three columns gets just the missing ones.
            if (existing.Contains(column)) continue;

            using var alterCmd = connection.CreateCommand();
            // The columns are added as plain nullable TEXT, so rows that already exist read null
            // for them.
            alterCmd.CommandText = $"ALTER TABLE loft_alerts ADD COLUMN {column} TEXT";
            await alterCmd.ExecuteNonQueryAsync();
        }
    }

    public static async Task MigrateAddCounterfactualColumnsAsync(SqliteConnection connection)
    {
        // loft_catches gains nullable incumbent_path / alert_did_not_fire /
        // real_world_discovered_at columns on an existing database — the same
        // PRAGMA table_info check as MigrateAddAlertDiscriminatorAsync above,
        // idempotent on every startup.
        var existing = new HashSet<string>(StringComparer.Ordinal);

        // This reads the columns of loft_catches once into a set, the same way as the loft_alerts
        // migration.
        using (var infoCmd = connection.CreateCommand())
        {
            infoCmd.CommandText = "PRAGMA table_info(loft_catches)";
            using var reader = await infoCmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                existing.Add(reader.GetString(1));
            }
        }

        (string Name, string Type)[] addColumns =
        {
            ("incumbent_path", "TEXT"),
            ("alert_did_not_fire", "INTEGER"),
            ("real_world_discovered_at", "TEXT"),
        };

        // Each tuple holds the column's name and SQL type. None is NOT NULL, so no default is
        // needed and existing rows read null.
        foreach (var (name, type) in addColumns)
        {
            if (existing.Contains(name)) continue;

            using var alterCmd = connection.CreateCommand();
            alterCmd.CommandText = $"ALTER TABLE loft_catches ADD COLUMN {name} {type}";
            await alterCmd.ExecuteNonQueryAsync();
        }
    }

    public static async Task MigrateAddDollarizationBasisColumnsAsync(SqliteConnection connection)
    {
        // loft_catches gains five cost/labor basis columns on an existing
        // database. An already migrated SQLite file is a harmless no-op.
        var existing = new HashSet<string>(StringComparer.Ordinal);

        // This gathers the current loft_catches column names in one table_info pass.
        using (var infoCmd = connection.CreateCommand())
        {
            infoCmd.CommandText = "PRAGMA table_info(loft_catches)";
            using var reader = await infoCmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                existing.Add(reader.GetString(1));
            }
        }

        (string Name, string Type)[] addColumns =
        {
            ("cost_basis", "TEXT"),
            ("labor_basis_cents", "INTEGER"),
            ("labor_loaded_rate_cents", "INTEGER"),
            ("labor_ticket_hours", "REAL"),
            ("labor_trace_hours", "REAL"),
        };

        // The five basis columns are checked and added in array order. If an ALTER throws, the
        // columns after it are not added, and a later run adds them because the check sees them
        // still missing.
        foreach (var (name, type) in addColumns)
        {
            if (existing.Contains(name)) continue;

            using var alterCmd = connection.CreateCommand();
            alterCmd.CommandText = $"ALTER TABLE loft_catches ADD COLUMN {name} {type}";
            await alterCmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// The three bucket-table indexes name interface_id, so on an older file they need
    /// MigrateAddInterfaceIdAsync to have run first.
    /// </summary>
    public static async Task CreateIndexesAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();

        // Composite indexes on the metrics buckets lead with interface_id so
        // per-interface queries hit an index instead of scanning the bucket range.
        string[] statements = new[]
        {
            "CREATE INDEX IF NOT EXISTS idx_minute_interface ON loft_minute_metrics(interface_id, minute_bucket)",
            "CREATE INDEX IF NOT EXISTS idx_hourly_interface ON loft_hourly_metrics(interface_id, hour_bucket)",
            "CREATE INDEX IF NOT EXISTS idx_daily_interface ON loft_daily_metrics(interface_id, day_bucket)",
            "CREATE INDEX IF NOT EXISTS idx_alerts_timestamp ON loft_alerts(timestamp DESC)",
            "CREATE INDEX IF NOT EXISTS idx_alerts_severity ON loft_alerts(severity, timestamp DESC)",
            "CREATE INDEX IF NOT EXISTS idx_catches_timestamp ON loft_catches(timestamp DESC)",
            "CREATE INDEX IF NOT EXISTS idx_catches_category ON loft_catches(category, timestamp DESC)",
            "CREATE INDEX IF NOT EXISTS idx_flow_hourly_series ON loft_flow_hourly(interface_id, source, standard, message_class, hour_bucket)",
            "CREATE INDEX IF NOT EXISTS idx_flow_hourly_bucket ON loft_flow_hourly(hour_bucket)",
            "CREATE INDEX IF NOT EXISTS idx_flow_daily_series ON loft_flow_daily(interface_id, source, standard, message_class, day_bucket)",
            "CREATE INDEX IF NOT EXISTS idx_flow_last_seen ON loft_flow_last_seen(last_seen_at DESC)"
        };

        // One command runs the statements in array order. If one throws, the exception propagates
        // and the statements after it are not run.
        foreach (var sql in statements)
        {
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Only the first run inserts the row. Later runs hit the primary key on id 1 and are ignored,
    /// so started_at keeps the time of the first seeding.
    /// </summary>
    public static async Task SeedMetricsRowAsync(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            INSERT OR IGNORE INTO loft_metrics (id, total_processed, total_errors, total_successes, started_at, last_message_at, last_error_at)
            VALUES (1, 0, 0, 0, @startedAt, NULL, NULL)";
        // The "O" round-trip format of a UTC DateTime gives fixed-width ISO 8601 text that ends in
        // Z, so these strings sort in time order.
        cmd.Parameters.AddWithValue("@startedAt", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }
}
