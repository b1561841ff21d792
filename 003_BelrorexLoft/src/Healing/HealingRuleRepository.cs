/*
 * Persists healing rules and their per-message application records in two SQLite tables, mapping
 * each row to and from the model types by column name. Every public method opens a ConnectionScope
 * through OpenScopeAsync, runs one parameterised command and disposes the scope, which closes the
 * connection only when this instance opened it from the connection string. InitializeAsync must
 * have created the schema before the other methods run against a new database. States and
 * timestamps are stored as text (enum names and round-trip "o" strings), so ReadRule and
 * ListApplicationsAsync depend on exactly that format when parsing them back.
 */
namespace Belrorex.Loft.Healing;

using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Healing.Models;

/// <summary>
/// SQLite-backed implementation of <see cref="IHealingRuleRepository"/>.
/// Stores healing rules and application audit records.
/// </summary>
public sealed class HealingRuleRepository : IHealingRuleRepository
{
    /// <summary>
    /// Used only when no shared connection is given; each scope then opens and disposes its own
    /// connection from this string.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// When set, every operation runs on this one connection and none of them disposes it, so the
    /// caller keeps ownership of its lifetime.
    /// </summary>
    private readonly SqliteConnection? _sharedConnection;
    private readonly ILogger<HealingRuleRepository> _logger;

    /// <summary>
    /// Each statement uses IF NOT EXISTS, so running the script against an existing database leaves
    /// tables and data untouched. The interface/state index serves the filters in ListRulesAsync
    /// and CountActiveRulesAsync, and the rule_id index serves ListApplicationsAsync.
    /// </summary>
    private const string SchemaScript = """
        CREATE TABLE IF NOT EXISTS healing_rules (
            id                          TEXT NOT NULL PRIMARY KEY,
            interface_id                TEXT NOT NULL,
            deviation_fingerprint_key   TEXT NOT NULL,
            rule_type                   TEXT NOT NULL,
            rule_definition_json        TEXT NOT NULL,
            state                       TEXT NOT NULL DEFAULT 'Proposed',
            priority                    INTEGER NOT NULL DEFAULT 100,
            description                 TEXT,
            created_at                  TEXT NOT NULL,
            approved_at                 TEXT,
            expires_at                  TEXT,
            approved_by                 TEXT,
            monitoring_count            INTEGER NOT NULL DEFAULT 0,
            monitoring_pass_count       INTEGER NOT NULL DEFAULT 0,
            retired_at                  TEXT
        );

        CREATE INDEX IF NOT EXISTS idx_healing_rules_interface_state
            ON healing_rules (interface_id, state);

        CREATE TABLE IF NOT EXISTS healing_rule_applications (
            id                  TEXT NOT NULL PRIMARY KEY,
            rule_id             TEXT NOT NULL REFERENCES healing_rules(id),
            message_id          TEXT NOT NULL,
            original_hash       TEXT NOT NULL,
            transformed_hash    TEXT NOT NULL,
            applied_at          TEXT NOT NULL,
            validation_passed   INTEGER NOT NULL DEFAULT 0
        );

        CREATE INDEX IF NOT EXISTS idx_healing_applications_rule
            ON healing_rule_applications (rule_id);
        """;

    public HealingRuleRepository(string connectionString, ILogger<HealingRuleRepository> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// The shared connection is used as given and never opened here, so it must already be open
    /// before any method runs. The connection string stays empty because OpenScopeAsync never reads
    /// it in this mode.
    /// </summary>
    public HealingRuleRepository(SqliteConnection sharedConnection, ILogger<HealingRuleRepository> logger)
    {
        _connectionString = string.Empty;
        _sharedConnection = sharedConnection;
        _logger = logger;
    }

    /// <summary>Initializes the SQLite schema (idempotent).</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // The whole multi-statement script goes into one command, and the SQLite provider executes
        // each statement in turn.
        cmd.CommandText = SchemaScript;
        await cmd.ExecuteNonQueryAsync(ct);
        _logger.LogDebug("Healing rule SQLite schema initialized");
    }

    public async Task SaveRuleAsync(HealingRule rule, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // INSERT OR REPLACE makes this an upsert keyed on id. Saving a rule whose id already
        // exists replaces the whole row, so the rule passed in must carry every column's current
        // value, not just the changed ones.
        cmd.CommandText = """
            INSERT OR REPLACE INTO healing_rules
                (id, interface_id, deviation_fingerprint_key, rule_type, rule_definition_json,
                 state, priority, description, created_at, approved_at, expires_at,
                 approved_by, monitoring_count, monitoring_pass_count, retired_at)
            VALUES
                (@id, @interfaceId, @fingerprintKey, @ruleType, @definitionJson,
                 @state, @priority, @description, @createdAt, @approvedAt, @expiresAt,
                 @approvedBy, @monitoringCount, @monitoringPassCount, @retiredAt)
            """;

        cmd.Parameters.AddWithValue("@id", rule.Id);
        cmd.Parameters.AddWithValue("@interfaceId", rule.InterfaceId);
        cmd.Parameters.AddWithValue("@fingerprintKey", rule.DeviationFingerprintKey);
        cmd.Parameters.AddWithValue("@ruleType", rule.RuleType);
        cmd.Parameters.AddWithValue("@definitionJson", rule.RuleDefinitionJson);
        // The state is stored by enum name. ReadRule parses it back with Enum.Parse, and
        // CountActiveRulesAsync matches names as literals, so renaming a member breaks both
        // existing rows and that count.
        cmd.Parameters.AddWithValue("@state", rule.State.ToString());
        cmd.Parameters.AddWithValue("@priority", rule.Priority);
        // Null optional values are bound as DBNull.Value so that the provider writes SQL NULL into
        // the nullable column.
        cmd.Parameters.AddWithValue("@description", (object?)rule.Description ?? DBNull.Value);
        // The round-trip "o" format keeps fractional seconds and the DateTimeKind marker, so
        // parsing with RoundtripKind restores the same value and kind.
        cmd.Parameters.AddWithValue("@createdAt", rule.CreatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("@approvedAt", (object?)rule.ApprovedAt?.ToString("o") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@expiresAt", (object?)rule.ExpiresAt?.ToString("o") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@approvedBy", (object?)rule.ApprovedBy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@monitoringCount", rule.MonitoringCount);
        cmd.Parameters.AddWithValue("@monitoringPassCount", rule.MonitoringPassCount);
        cmd.Parameters.AddWithValue("@retiredAt", (object?)rule.RetiredAt?.ToString("o") ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<HealingRule?> GetRuleAsync(string ruleId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // This is a lookup by primary key, so at most one row comes back; when no row matches, the
        // method returns null rather than throwing.
        cmd.CommandText = "SELECT * FROM healing_rules WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", ruleId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return null;

        return ReadRule(reader);
    }

    public async Task<IReadOnlyList<HealingRule>> ListRulesAsync(
        string? interfaceId,
        HealingRuleState? state = null,
        CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();

        // Binding DBNull for a null interfaceId makes the first test true for every row, so
        // passing null lists rules across all interfaces.
        var sql = "SELECT * FROM healing_rules WHERE (@interfaceId IS NULL OR interface_id = @interfaceId)";
        cmd.Parameters.AddWithValue("@interfaceId", (object?)interfaceId ?? DBNull.Value);

        // The state filter is appended only when one is requested, and it is still bound as a
        // parameter rather than spliced into the SQL text.
        if (state.HasValue)
        {
            sql += " AND state = @state";
            cmd.Parameters.AddWithValue("@state", state.Value.ToString());
        }

        // Lower priority values come first. Ties are broken by created_at text in descending
        // order, which puts newer rules first as long as the stored timestamps share the same "o"
        // layout.
        sql += " ORDER BY priority ASC, created_at DESC";
        cmd.CommandText = sql;

        var results = new List<HealingRule>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            results.Add(ReadRule(reader));
        }

        return results;
    }

    public async Task<int> CountActiveRulesAsync(string interfaceId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // These four state names are the ones counted as live. They must match HealingRuleState
        // member names exactly, because states are stored as text.
        cmd.CommandText = """
            SELECT COUNT(*) FROM healing_rules
            WHERE interface_id = @interfaceId AND state IN ('Active', 'Monitoring', 'Approved', 'AutoApproved')
            """;
        cmd.Parameters.AddWithValue("@interfaceId", interfaceId);

        var count = await cmd.ExecuteScalarAsync(ct);
        // SQLite returns COUNT(*) as a 64-bit integer, so the value is converted down to int.
        return Convert.ToInt32(count);
    }

    public async Task SaveApplicationAsync(RuleApplication application, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // This is a plain INSERT, so reusing an application id fails on the primary key instead of
        // replacing the earlier record.
        cmd.CommandText = """
            INSERT INTO healing_rule_applications
                (id, rule_id, message_id, original_hash, transformed_hash, applied_at, validation_passed)
            VALUES
                (@id, @ruleId, @messageId, @originalHash, @transformedHash, @appliedAt, @validationPassed)
            """;

        cmd.Parameters.AddWithValue("@id", application.Id);
        cmd.Parameters.AddWithValue("@ruleId", application.RuleId);
        cmd.Parameters.AddWithValue("@messageId", application.MessageId);
        cmd.Parameters.AddWithValue("@originalHash", application.OriginalHash);
        cmd.Parameters.AddWithValue("@transformedHash", application.TransformedHash);
        cmd.Parameters.AddWithValue("@appliedAt", application.AppliedAt.ToString("o"));
        // The flag is stored as integer 1 or 0 to fit the INTEGER column, and
        // ListApplicationsAsync reads any nonzero value back as true.
        cmd.Parameters.AddWithValue("@validationPassed", application.ValidationPassed != false ? 1 : 0);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<RuleApplication>> ListApplicationsAsync(string ruleId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        // Applications for the rule come back newest first, ordered by the stored applied_at text.
        cmd.CommandText = "SELECT * FROM healing_rule_applications WHERE rule_id = @ruleId ORDER BY applied_at DESC";
        cmd.Parameters.AddWithValue("@ruleId", ruleId);

        var results = new List<RuleApplication>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            results.Add(new RuleApplication
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                RuleId = reader.GetString(reader.GetOrdinal("rule_id")),
                MessageId = reader.GetString(reader.GetOrdinal("message_id")),
                OriginalHash = reader.GetString(reader.GetOrdinal("original_hash")),
                TransformedHash = reader.GetString(reader.GetOrdinal("transformed_hash")),
                AppliedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("applied_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
                ValidationPassed = reader.GetInt32(reader.GetOrdinal("validation_passed")) != 0,
            });
        }

        return results;
    }

    /// <summary>
    /// Columns are read by name rather than position, so the mapping works with SELECT * whatever
    /// the column order. Each nullable column is checked with IsDBNull first, so a NULL becomes a
    /// null property instead of being read as text or parsed as a date.
    /// </summary>
    private static HealingRule ReadRule(SqliteDataReader reader)
    {
        return new HealingRule
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            InterfaceId = reader.GetString(reader.GetOrdinal("interface_id")),
            DeviationFingerprintKey = reader.GetString(reader.GetOrdinal("deviation_fingerprint_key")),
            RuleType = reader.GetString(reader.GetOrdinal("rule_type")),
            RuleDefinitionJson = reader.GetString(reader.GetOrdinal("rule_definition_json")),
            State = Enum.Parse<HealingRuleState>(reader.GetString(reader.GetOrdinal("state"))),
            Priority = reader.GetInt32(reader.GetOrdinal("priority")),
            Description = reader.IsDBNull(reader.GetOrdinal("description"))
                ? null
                : reader.GetString(reader.GetOrdinal("description")),
            CreatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("created_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            ApprovedAt = reader.IsDBNull(reader.GetOrdinal("approved_at"))
                ? null
                : DateTime.Parse(reader.GetString(reader.GetOrdinal("approved_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            ExpiresAt = reader.IsDBNull(reader.GetOrdinal("expires_at"))
                ? null
                : DateTime.Parse(reader.GetString(reader.GetOrdinal("expires_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            ApprovedBy = reader.IsDBNull(reader.GetOrdinal("approved_by"))
                ? null
                : reader.GetString(reader.GetOrdinal("approved_by")),
            MonitoringCount = reader.GetInt32(reader.GetOrdinal("monitoring_count")),
            MonitoringPassCount = reader.GetInt32(reader.GetOrdinal("monitoring_pass_count")),
            RetiredAt = reader.IsDBNull(reader.GetOrdinal("retired_at"))
                ? null
                : DateTime.Parse(reader.GetString(reader.GetOrdinal("retired_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        };
    }

    /// <summary>
    /// This decides who owns the connection. A shared connection is wrapped with owned set to
    /// false; otherwise a new connection is opened here and marked owned, so the scope disposes it.
    /// </summary>
    private async Task<ConnectionScope> OpenScopeAsync(CancellationToken ct)
    {
        if (_sharedConnection is not null)
        {
            return new ConnectionScope(_sharedConnection, owned: false);
        }

        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        return new ConnectionScope(conn, owned: true);
    }

    /// <summary>
    /// The scope lets every method use await using in both modes. Disposal does nothing for a
    /// borrowed connection, so the shared one stays open across calls.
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
            if (_owned)
            {
                await Connection.DisposeAsync();
            }
        }
    }
}
