/*
 * Stores self-healing rules, buffered messages, original message copies, an audit trail and a
 * review queue in SQLite, with one table for each. Every public method opens a ConnectionScope
 * through OpenScopeAsync, runs one parameterized command and then disposes the scope, so no
 * transaction spans two calls. The scope either wraps a caller-supplied shared connection, which
 * it leaves open, or a fresh connection built from the connection string, which it closes.
 * InitializeAsync must run before the other methods so the tables exist. Dates are written as
 * round-trip ("o") strings and parsed back with RoundtripKind, so the DateTimeKind survives
 * storage.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// The primary constructor takes a connection string, and each operation opens its own connection
/// from it. The second constructor instead pins every operation to one connection that the caller
/// already has.
/// </summary>
public sealed class HealingReviewRepository(
    string connectionString,
    ILogger<HealingReviewRepository> logger) : IHealingReviewRepository
{
    /// <summary>
    /// This is only read when _sharedConnection is null. The shared-connection constructor passes
    /// string.Empty here, and that value is never used to open anything.
    /// </summary>
    private readonly string _connectionString = connectionString;
    /// <summary>
    /// When this is set, every scope reuses this connection and never disposes it. The caller owns
    /// it and must open it before any method runs, because OpenScopeAsync does not open it.
    /// </summary>
    private readonly SqliteConnection? _sharedConnection;
    private readonly ILogger<HealingReviewRepository> _logger = logger;

    /// <summary>
    /// With this constructor, all operations share one connection. An in-memory SQLite database,
    /// for example, keeps its tables only while its connection stays open.
    /// </summary>
    public HealingReviewRepository(SqliteConnection sharedConnection, ILogger<HealingReviewRepository> logger)
        : this(string.Empty, logger)
    {
        _sharedConnection = sharedConnection;
    }

    /// <summary>
    /// Running this more than once does no harm, because every statement in SchemaScript is CREATE
    /// ... IF NOT EXISTS. It does not change tables that already exist, so later column changes to
    /// the script are not applied to an existing database.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = SchemaScript;
        await cmd.ExecuteNonQueryAsync(ct);
        _logger.LogDebug("Healing review SQLite schema initialized");
    }

    /// <summary>
    /// This upserts by primary key id: INSERT OR REPLACE deletes any existing row with that id and
    /// writes a full new row. Every column therefore comes from the passed rule, and a null here
    /// clears any previously stored value.
    /// </summary>
    public async Task SaveRuleAsync(HealingRule rule, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO healing_rules
                (id, interface_id, deviation_fingerprint_key, rule_type, rule_definition_json,
                 state, priority, description, created_at, approved_at, expires_at, approved_by,
                 monitoring_count, monitoring_pass_count, retired_at)
            VALUES
                (@id, @interfaceId, @fingerprint, @ruleType, @definition,
                 @state, @priority, @description, @createdAt, @approvedAt, @expiresAt, @approvedBy,
                 @monitoringCount, @monitoringPassCount, @retiredAt)
            """;
        cmd.Parameters.AddWithValue("@id", rule.Id);
        cmd.Parameters.AddWithValue("@interfaceId", rule.InterfaceId);
        cmd.Parameters.AddWithValue("@fingerprint", rule.DeviationFingerprintKey);
        cmd.Parameters.AddWithValue("@ruleType", rule.RuleType);
        cmd.Parameters.AddWithValue("@definition", rule.RuleDefinitionJson);
        // The state is stored as the enum name text. UpdateRuleStateAsync compares against the
        // literals 'Approved', 'AutoApproved' and 'Retired', and ReadRule parses the name back
        // with Enum.Parse, so renaming an enum member breaks both the stored rows and those
        // comparisons.
        cmd.Parameters.AddWithValue("@state", rule.State.ToString());
        cmd.Parameters.AddWithValue("@priority", rule.Priority);
        // A null optional value is sent as DBNull.Value so that the column stores SQL NULL. The
        // nullable columns in SchemaScript accept this, and ReadRule maps it back to null with
        // IsDBNull.
        cmd.Parameters.AddWithValue("@description", (object?)rule.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@createdAt", rule.CreatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("@approvedAt", (object?)rule.ApprovedAt?.ToString("o") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@expiresAt", (object?)rule.ExpiresAt?.ToString("o") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@approvedBy", (object?)rule.ApprovedBy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@monitoringCount", rule.MonitoringCount);
        cmd.Parameters.AddWithValue("@monitoringPassCount", rule.MonitoringPassCount);
        cmd.Parameters.AddWithValue("@retiredAt", (object?)rule.RetiredAt?.ToString("o") ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// This returns null when no row has the id. Otherwise ReadRule maps the first row, and it
    /// throws if the stored state text is not a HealingRuleState name.
    /// </summary>
    public async Task<HealingRule?> GetRuleAsync(string ruleId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM healing_rules WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", ruleId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (await reader.ReadAsync(ct))
        {
            return ReadRule(reader);
        }
        return null;
    }

    /// <summary>
    /// This changes the state and stamps timestamps in one statement. approved_at is set to now
    /// whenever the new state is Approved or AutoApproved, so approving again overwrites the
    /// earlier time. retired_at is set only for Retired. A null approvedBy keeps the stored
    /// approver. An unknown ruleId updates no rows and raises no error.
    /// </summary>
    public async Task UpdateRuleStateAsync(string ruleId, HealingRuleState state, string? approvedBy = null, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            UPDATE healing_rules
            SET state = @state,
                approved_at = CASE WHEN @state IN ('Approved', 'AutoApproved') THEN @now ELSE approved_at END,
                approved_by = CASE WHEN @approvedBy IS NOT NULL THEN @approvedBy ELSE approved_by END,
                retired_at = CASE WHEN @state = 'Retired' THEN @now ELSE retired_at END
            WHERE id = @id
            """;
        cmd.Parameters.AddWithValue("@id", ruleId);
        cmd.Parameters.AddWithValue("@state", state.ToString());
        // One UTC "now" value feeds both approved_at and retired_at. If the state were Retired,
        // for instance, retired_at gets this timestamp and approved_at keeps its old value.
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("@approvedBy", (object?)approvedBy ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Only the definition JSON is replaced, and state, approval and monitoring counters are left
    /// unchanged. A missing ruleId is a silent no-op.
    /// </summary>
    public async Task UpdateRuleDefinitionAsync(string ruleId, string newDefinition, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = "UPDATE healing_rules SET rule_definition_json = @def WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", ruleId);
        cmd.Parameters.AddWithValue("@def", newDefinition);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// This is a plain INSERT on the primary key (rule_id, message_id). Buffering the same message
    /// twice for the same rule throws a SqliteException, while the same message id under a
    /// different rule is allowed.
    /// </summary>
    public async Task BufferMessageAsync(string ruleId, string messageId, string content, DateTime receivedAt, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO message_buffer (rule_id, message_id, content, received_at)
            VALUES (@ruleId, @messageId, @content, @receivedAt)
            """;
        cmd.Parameters.AddWithValue("@ruleId", ruleId);
        cmd.Parameters.AddWithValue("@messageId", messageId);
        cmd.Parameters.AddWithValue("@content", content);
        cmd.Parameters.AddWithValue("@receivedAt", receivedAt.ToString("o"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Messages come back oldest first. The ordering compares the stored "o" strings as text, which
    /// matches chronological order as long as every received_at was written with the same
    /// DateTimeKind. An unknown ruleId gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<BufferedMessage>> GetBufferedMessagesAsync(string ruleId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT message_id, content, received_at FROM message_buffer
            WHERE rule_id = @ruleId ORDER BY received_at ASC
            """;
        cmd.Parameters.AddWithValue("@ruleId", ruleId);
        var results = new List<BufferedMessage>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            results.Add(new BufferedMessage(
                reader.GetString(0),
                reader.GetString(1),
                DateTime.Parse(reader.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind)));
        }
        return results;
    }

    /// <summary>
    /// This removes every buffered message for the rule in one statement. GetBufferCountAsync then
    /// reports 0.
    /// </summary>
    public async Task ClearBufferAsync(string ruleId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM message_buffer WHERE rule_id = @ruleId";
        cmd.Parameters.AddWithValue("@ruleId", ruleId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// SQLite returns COUNT(*) as a 64-bit integer, and Convert.ToInt32 narrows it to int. A rule
    /// with no buffered messages gives 0.
    /// </summary>
    public async Task<int> GetBufferCountAsync(string ruleId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM message_buffer WHERE rule_id = @ruleId";
        cmd.Parameters.AddWithValue("@ruleId", ruleId);
        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// "Expired" means received strictly before the cutoff: a message whose received_at equals the
    /// cutoff is not returned. The comparison is between "o" strings, so the cutoff should have the
    /// same DateTimeKind as the stored values. For example, a UTC cutoff against UTC timestamps
    /// compares correctly character by character.
    /// </summary>
    public async Task<IReadOnlyList<BufferedMessage>> GetExpiredMessagesAsync(string ruleId, DateTime cutoff, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT message_id, content, received_at FROM message_buffer
            WHERE rule_id = @ruleId AND received_at < @cutoff
            ORDER BY received_at ASC
            """;
        cmd.Parameters.AddWithValue("@ruleId", ruleId);
        cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("o"));
        var results = new List<BufferedMessage>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            results.Add(new BufferedMessage(
                reader.GetString(0),
                reader.GetString(1),
                DateTime.Parse(reader.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind)));
        }
        return results;
    }

    /// <summary>
    /// This uses the same strict "received_at &lt; cutoff" filter as GetExpiredMessagesAsync.
    /// Calling that method first and then this one with the same cutoff removes exactly the rows
    /// just read, unless new rows arrive in between.
    /// </summary>
    public async Task RemoveExpiredMessagesAsync(string ruleId, DateTime cutoff, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM message_buffer WHERE rule_id = @ruleId AND received_at < @cutoff";
        cmd.Parameters.AddWithValue("@ruleId", ruleId);
        cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("o"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// INSERT OR IGNORE keeps the first content stored for a message id. Later saves with the same
    /// id are silently dropped, so the stored copy stays the earliest one saved.
    /// </summary>
    public async Task SaveOriginalAsync(string messageId, string content, DateTime receivedAt, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            INSERT OR IGNORE INTO message_originals (message_id, content, received_at)
            VALUES (@messageId, @content, @receivedAt)
            """;
        cmd.Parameters.AddWithValue("@messageId", messageId);
        cmd.Parameters.AddWithValue("@content", content);
        cmd.Parameters.AddWithValue("@receivedAt", receivedAt.ToString("o"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// ExecuteScalarAsync yields null when no row matches, and the "as string" cast then returns
    /// null. A missing original is therefore reported as null, not as an exception.
    /// </summary>
    public async Task<string?> GetOriginalAsync(string messageId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = "SELECT content FROM message_originals WHERE message_id = @messageId";
        cmd.Parameters.AddWithValue("@messageId", messageId);
        var result = await cmd.ExecuteScalarAsync(ct);
        return result as string;
    }

    /// <summary>
    /// This is a plain INSERT on primary key id. Reusing an audit id throws, so each record needs a
    /// fresh Id. Actor, DetailsJson and Reason may be null and are stored as SQL NULL.
    /// </summary>
    public async Task InsertAuditAsync(HealingAuditRecord record, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO healing_audit (id, rule_id, interface_id, action, actor, timestamp, details_json, reason)
            VALUES (@id, @ruleId, @interfaceId, @action, @actor, @timestamp, @detailsJson, @reason)
            """;
        cmd.Parameters.AddWithValue("@id", record.Id);
        cmd.Parameters.AddWithValue("@ruleId", record.RuleId);
        cmd.Parameters.AddWithValue("@interfaceId", record.InterfaceId);
        cmd.Parameters.AddWithValue("@action", record.Action);
        cmd.Parameters.AddWithValue("@actor", (object?)record.Actor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@timestamp", record.Timestamp.ToString("o"));
        cmd.Parameters.AddWithValue("@detailsJson", (object?)record.DetailsJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@reason", (object?)record.Reason ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// This builds a WHERE clause only from the filters that are non-null. Each one adds a fixed
    /// SQL fragment and binds its value as a parameter, and the fragments are joined with AND. With
    /// no filters, the query pages through the whole table.
    /// </summary>
    public async Task<IReadOnlyList<HealingAuditRecord>> QueryAuditAsync(HealingAuditQuery query, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        var conditions = new List<string>();

        if (query.RuleId is not null)
        {
            conditions.Add("rule_id = @ruleId");
            cmd.Parameters.AddWithValue("@ruleId", query.RuleId);
        }
        if (query.InterfaceId is not null)
        {
            conditions.Add("interface_id = @interfaceId");
            cmd.Parameters.AddWithValue("@interfaceId", query.InterfaceId);
        }
        if (query.Action is not null)
        {
            conditions.Add("action = @action");
            cmd.Parameters.AddWithValue("@action", query.Action);
        }
        if (query.Actor is not null)
        {
            conditions.Add("actor = @actor");
            cmd.Parameters.AddWithValue("@actor", query.Actor);
        }
        // The time bounds are inclusive at both ends and are compared as "o" strings. They match
        // stored timestamps correctly only when those timestamps share the same DateTimeKind.
        if (query.FromTime.HasValue)
        {
            conditions.Add("timestamp >= @from");
            cmd.Parameters.AddWithValue("@from", query.FromTime.Value.ToString("o"));
        }
        if (query.ToTime.HasValue)
        {
            conditions.Add("timestamp <= @to");
            cmd.Parameters.AddWithValue("@to", query.ToTime.Value.ToString("o"));
        }

        // If only RuleId and FromTime are set, for example, this gives "WHERE rule_id = @ruleId
        // AND timestamp >= @from".
        var where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
        // The text is interpolated only after every parameter has been added, so the placeholders
        // in the fragments already have bound values. Paging is by offset: Limit 50 with Offset
        // 100 returns the 101st to 150th matching records in timestamp order.
        cmd.CommandText = $"""
            SELECT * FROM healing_audit
            {where}
            ORDER BY timestamp ASC
            LIMIT @limit OFFSET @offset
            """;
        cmd.Parameters.AddWithValue("@limit", query.Limit);
        cmd.Parameters.AddWithValue("@offset", query.Offset);

        var results = new List<HealingAuditRecord>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Columns are looked up by name through GetOrdinal rather than by position, because
            // the query uses SELECT *. Nullable columns are checked with IsDBNull before they are
            // read.
            results.Add(new HealingAuditRecord
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                RuleId = reader.GetString(reader.GetOrdinal("rule_id")),
                InterfaceId = reader.GetString(reader.GetOrdinal("interface_id")),
                Action = reader.GetString(reader.GetOrdinal("action")),
                Actor = reader.IsDBNull(reader.GetOrdinal("actor")) ? null : reader.GetString(reader.GetOrdinal("actor")),
                Timestamp = DateTime.Parse(reader.GetString(reader.GetOrdinal("timestamp")), null, System.Globalization.DateTimeStyles.RoundtripKind),
                DetailsJson = reader.IsDBNull(reader.GetOrdinal("details_json")) ? null : reader.GetString(reader.GetOrdinal("details_json")),
                Reason = reader.IsDBNull(reader.GetOrdinal("reason")) ? null : reader.GetString(reader.GetOrdinal("reason")),
            });
        }
        return results;
    }

    /// <summary>
    /// This upserts by entry id. Re-enqueueing the same id replaces the whole row, including
    /// created_at, which moves that entry in the created_at ordering used by GetPendingAsync.
    /// </summary>
    public async Task EnqueueAsync(ReviewQueueEntry entry, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO review_queue
                (id, rule_id, interface_id, severity, deviation_summary, rule_type,
                 before_preview, after_preview, original_preview, created_at)
            VALUES
                (@id, @ruleId, @interfaceId, @severity, @deviationSummary, @ruleType,
                 @beforePreview, @afterPreview, @originalPreview, @createdAt)
            """;
        cmd.Parameters.AddWithValue("@id", entry.Id);
        cmd.Parameters.AddWithValue("@ruleId", entry.RuleId);
        cmd.Parameters.AddWithValue("@interfaceId", entry.InterfaceId);
        cmd.Parameters.AddWithValue("@severity", entry.Severity);
        cmd.Parameters.AddWithValue("@deviationSummary", entry.DeviationSummary);
        cmd.Parameters.AddWithValue("@ruleType", entry.RuleType);
        // Each preview is stored as JSON text, or as NULL when absent. DeserializePreview reverses
        // this when GetPendingAsync reads the row.
        cmd.Parameters.AddWithValue("@beforePreview", entry.BeforePreview is not null
            ? JsonSerializer.Serialize(entry.BeforePreview) : DBNull.Value);
        cmd.Parameters.AddWithValue("@afterPreview", entry.AfterPreview is not null
            ? JsonSerializer.Serialize(entry.AfterPreview) : DBNull.Value);
        cmd.Parameters.AddWithValue("@originalPreview", entry.OriginalPreview is not null
            ? JsonSerializer.Serialize(entry.OriginalPreview) : DBNull.Value);
        cmd.Parameters.AddWithValue("@createdAt", entry.CreatedAt.ToString("o"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// A null interfaceId returns the whole queue. Otherwise only that interface's entries are
    /// returned, and the value is bound as a parameter.
    /// </summary>
    public async Task<IReadOnlyList<ReviewQueueEntry>> GetPendingAsync(string? interfaceId = null, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        var where = interfaceId is not null ? "WHERE interface_id = @interfaceId" : "";
        if (interfaceId is not null)
            cmd.Parameters.AddWithValue("@interfaceId", interfaceId);

        // Severity text is ranked explicitly, since sorting the strings alphabetically would not
        // match their order of urgency. The rank is Critical 0, High 1, Medium 2, Low 3, and any
        // other value 4. Ties are broken oldest first, so a Low entry from yesterday still comes
        // after a High entry created a minute ago.
        cmd.CommandText = $"""
            SELECT * FROM review_queue
            {where}
            ORDER BY
                CASE severity
                    WHEN 'Critical' THEN 0
                    WHEN 'High' THEN 1
                    WHEN 'Medium' THEN 2
                    WHEN 'Low' THEN 3
                    ELSE 4
                END ASC,
                created_at ASC
            """;

        var results = new List<ReviewQueueEntry>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            results.Add(new ReviewQueueEntry
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                RuleId = reader.GetString(reader.GetOrdinal("rule_id")),
                InterfaceId = reader.GetString(reader.GetOrdinal("interface_id")),
                Severity = reader.GetString(reader.GetOrdinal("severity")),
                DeviationSummary = reader.GetString(reader.GetOrdinal("deviation_summary")),
                RuleType = reader.GetString(reader.GetOrdinal("rule_type")),
                BeforePreview = DeserializePreview(reader, "before_preview"),
                AfterPreview = DeserializePreview(reader, "after_preview"),
                OriginalPreview = DeserializePreview(reader, "original_preview"),
                CreatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("created_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            });
        }
        return results;
    }

    /// <summary>
    /// This deletes by rule_id, not by entry id, so it removes every queued entry for that rule at
    /// once.
    /// </summary>
    public async Task RemoveFromQueueAsync(string ruleId, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM review_queue WHERE rule_id = @ruleId";
        cmd.Parameters.AddWithValue("@ruleId", ruleId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // --- Helpers ---

    private static HealingRule ReadRule(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        InterfaceId = reader.GetString(reader.GetOrdinal("interface_id")),
        DeviationFingerprintKey = reader.GetString(reader.GetOrdinal("deviation_fingerprint_key")),
        RuleType = reader.GetString(reader.GetOrdinal("rule_type")),
        RuleDefinitionJson = reader.GetString(reader.GetOrdinal("rule_definition_json")),
        State = Enum.Parse<HealingRuleState>(reader.GetString(reader.GetOrdinal("state"))),
        Priority = reader.GetInt32(reader.GetOrdinal("priority")),
        Description = reader.IsDBNull(reader.GetOrdinal("description")) ? null : reader.GetString(reader.GetOrdinal("description")),
        CreatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("created_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        ApprovedAt = reader.IsDBNull(reader.GetOrdinal("approved_at")) ? null : DateTime.Parse(reader.GetString(reader.GetOrdinal("approved_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        ExpiresAt = reader.IsDBNull(reader.GetOrdinal("expires_at")) ? null : DateTime.Parse(reader.GetString(reader.GetOrdinal("expires_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        ApprovedBy = reader.IsDBNull(reader.GetOrdinal("approved_by")) ? null : reader.GetString(reader.GetOrdinal("approved_by")),
        MonitoringCount = reader.GetInt32(reader.GetOrdinal("monitoring_count")),
        MonitoringPassCount = reader.GetInt32(reader.GetOrdinal("monitoring_pass_count")),
        RetiredAt = reader.IsDBNull(reader.GetOrdinal("retired_at")) ? null : DateTime.Parse(reader.GetString(reader.GetOrdinal("retired_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
    };

    /// <summary>
    /// This returns null for a NULL column. Otherwise it parses the stored JSON with default
    /// JsonSerializer options, which matches how EnqueueAsync serialized it.
    /// </summary>
    private static MessagePreview? DeserializePreview(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        if (reader.IsDBNull(ordinal)) return null;
        var json = reader.GetString(ordinal);
        return JsonSerializer.Deserialize<MessagePreview>(json);
    }

    /// <summary>
    /// With a shared connection, this wraps it without opening it or taking ownership. Otherwise it
    /// creates and opens a new connection, and disposing the scope closes that connection. Because
    /// of the await using in each caller, the connection is released even when the command throws.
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
    /// This lets each method write the same await-using pattern for both kinds of connection.
    /// Ownership decides whether disposal actually closes anything.
    /// </summary>
    private sealed class ConnectionScope : IAsyncDisposable
    {
        private readonly bool _owned;

        public ConnectionScope(SqliteConnection connection, bool owned)
        {
            Connection = connection;
            _owned = owned;
        }

        public SqliteConnection Connection { get; }

        /// <summary>
        /// A scope that wraps the shared connection does nothing here, so that connection stays
        /// usable for the next call. Only owned connections are disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_owned)
            {
                await Connection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// All timestamps are TEXT holding round-trip strings, which is why range filters and ORDER BY
    /// compare them as text. message_buffer's composite key lets one message be buffered once per
    /// rule. The indexes on rule_id, interface_id and timestamp serve the WHERE and ORDER BY
    /// clauses used above.
    /// </summary>
    private const string SchemaScript = """
        CREATE TABLE IF NOT EXISTS healing_rules (
            id                      TEXT NOT NULL PRIMARY KEY,
            interface_id            TEXT NOT NULL,
            deviation_fingerprint_key TEXT NOT NULL,
            rule_type               TEXT NOT NULL,
            rule_definition_json    TEXT NOT NULL,
            state                   TEXT NOT NULL DEFAULT 'Proposed',
            priority                INTEGER NOT NULL DEFAULT 0,
            description             TEXT,
            created_at              TEXT NOT NULL,
            approved_at             TEXT,
            expires_at              TEXT,
            approved_by             TEXT,
            monitoring_count        INTEGER NOT NULL DEFAULT 0,
            monitoring_pass_count   INTEGER NOT NULL DEFAULT 0,
            retired_at              TEXT
        );

        CREATE INDEX IF NOT EXISTS idx_healing_rules_interface
            ON healing_rules (interface_id);

        CREATE TABLE IF NOT EXISTS message_buffer (
            rule_id     TEXT NOT NULL,
            message_id  TEXT NOT NULL,
            content     TEXT NOT NULL,
            received_at TEXT NOT NULL,
            PRIMARY KEY (rule_id, message_id)
        );

        CREATE INDEX IF NOT EXISTS idx_message_buffer_rule
            ON message_buffer (rule_id);

        CREATE TABLE IF NOT EXISTS message_originals (
            message_id  TEXT NOT NULL PRIMARY KEY,
            content     TEXT NOT NULL,
            received_at TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS healing_audit (
            id           TEXT NOT NULL PRIMARY KEY,
            rule_id      TEXT NOT NULL,
            interface_id TEXT NOT NULL,
            action       TEXT NOT NULL,
            actor        TEXT,
            timestamp    TEXT NOT NULL,
            details_json TEXT,
            reason       TEXT
        );

        CREATE INDEX IF NOT EXISTS idx_healing_audit_rule
            ON healing_audit (rule_id);

        CREATE INDEX IF NOT EXISTS idx_healing_audit_interface
            ON healing_audit (interface_id);

        CREATE INDEX IF NOT EXISTS idx_healing_audit_timestamp
            ON healing_audit (timestamp ASC);

        CREATE TABLE IF NOT EXISTS review_queue (
            id                 TEXT NOT NULL PRIMARY KEY,
            rule_id            TEXT NOT NULL,
            interface_id       TEXT NOT NULL,
            severity           TEXT NOT NULL,
            deviation_summary  TEXT NOT NULL,
            rule_type          TEXT NOT NULL,
            before_preview     TEXT,
            after_preview      TEXT,
            original_preview   TEXT,
            created_at         TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_review_queue_rule
            ON review_queue (rule_id);
        """;
}
