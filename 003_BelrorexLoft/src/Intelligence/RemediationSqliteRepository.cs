/*
 * Stores and reads remediation results in one SQLite table. Each result becomes a row, with its
 * step and reference lists and optional token usage held as JSON text and its timestamp as
 * round-trip ISO text. Every public method gets its connection through OpenScopeAsync, which
 * either lends the shared connection or opens a fresh one that the scope disposes afterwards.
 * InitializeAsync must run first on a new database, since the other methods assume the
 * remediations table exists. All three read methods go through ReadRemediation, which reverses the
 * encoding used by SaveRemediationAsync.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Belrorex.Loft.AI;
using Belrorex.Loft.Intelligence;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// SQLite-backed repository for AI remediation guidance and enrichment outcomes.
/// </summary>
public sealed class RemediationSqliteRepository : IRemediationRepository
{
    private readonly string _connectionString;
    /// <summary>
    /// When set, every operation runs on this connection and none of them opens, closes or disposes
    /// it, so its lifetime belongs to the caller.
    /// </summary>
    private readonly SqliteConnection? _sharedConnection;
    private readonly ILogger<RemediationSqliteRepository> _logger;

    /// <summary>
    /// Uses IF NOT EXISTS throughout, so running it again against an existing database leaves
    /// tables, indexes and data unchanged.
    /// </summary>
    private const string SchemaScript =
        """
        CREATE TABLE IF NOT EXISTS remediations (
            remediation_id      TEXT    NOT NULL PRIMARY KEY,
            fingerprint_key     TEXT    NOT NULL,
            interface_id        TEXT    NOT NULL,
            explanation         TEXT    NOT NULL,
            likely_root_cause   TEXT    NOT NULL,
            recommended_steps   TEXT    NOT NULL,
            hl7_spec_references TEXT    NOT NULL,
            confidence          REAL    NOT NULL,
            ai_enriched         INTEGER NOT NULL DEFAULT 0,
            generated_at        TEXT    NOT NULL,
            token_usage_json    TEXT
        );

        CREATE INDEX IF NOT EXISTS idx_remediations_interface
            ON remediations (interface_id);

        CREATE INDEX IF NOT EXISTS idx_remediations_fingerprint
            ON remediations (fingerprint_key);

        CREATE INDEX IF NOT EXISTS idx_remediations_generated_at
            ON remediations (generated_at DESC);
        """;

    public RemediationSqliteRepository(string connectionString, ILogger<RemediationSqliteRepository> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    public RemediationSqliteRepository(SqliteConnection sharedConnection, ILogger<RemediationSqliteRepository> logger)
    {
        // Left empty because OpenScopeAsync checks the shared connection first and never reads the
        // connection string in this mode.
        _connectionString = string.Empty;
        _sharedConnection = sharedConnection;
        _logger = logger;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = SchemaScript;
        await cmd.ExecuteNonQueryAsync(ct);

        _logger.LogDebug("Remediation SQLite schema initialized");
    }

    /// <summary>
    /// INSERT OR REPLACE overwrites every column of an existing row with the same remediation_id
    /// rather than merging with it.
    /// </summary>
    public async Task SaveRemediationAsync(RemediationResult remediation, CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText =
            """
            INSERT OR REPLACE INTO remediations
                (remediation_id, fingerprint_key, interface_id,
                 explanation, likely_root_cause, recommended_steps,
                 hl7_spec_references, confidence, ai_enriched,
                 generated_at, token_usage_json)
            VALUES
                (@id, @fingerprintKey, @interfaceId,
                 @explanation, @likelyRootCause, @recommendedSteps,
                 @hl7SpecReferences, @confidence, @aiEnriched,
                 @generatedAt, @tokenUsageJson)
            """;
        cmd.Parameters.AddWithValue("@id", remediation.RemediationId);
        cmd.Parameters.AddWithValue("@fingerprintKey", remediation.FingerprintKey);
        cmd.Parameters.AddWithValue("@interfaceId", remediation.InterfaceId);
        cmd.Parameters.AddWithValue("@explanation", remediation.Explanation);
        cmd.Parameters.AddWithValue("@likelyRootCause", remediation.LikelyRootCause);
        // Lists are stored as JSON arrays of strings, and ReadRemediation deserializes them as
        // string[], so both sides must keep that shape.
        cmd.Parameters.AddWithValue("@recommendedSteps",
            JsonSerializer.Serialize(remediation.RecommendedSteps));
        cmd.Parameters.AddWithValue("@hl7SpecReferences",
            JsonSerializer.Serialize(remediation.Hl7SpecReferences));
        cmd.Parameters.AddWithValue("@confidence", remediation.Confidence);
        // SQLite has no boolean type, so the flag is stored as 0 or 1; the reader treats only 1 as
        // true.
        cmd.Parameters.AddWithValue("@aiEnriched", remediation.AiEnriched ? 1 : 0);
        // The round-trip "o" format keeps the DateTimeKind suffix so ReadRemediation can restore
        // it. Sorting and range filters compare these strings as text, which follows time order
        // while stored values share the same kind.
        cmd.Parameters.AddWithValue("@generatedAt", remediation.GeneratedAt.ToString("o"));
        // DBNull.Value rather than null makes the parameter bind as SQL NULL, which
        // ReadRemediation detects with IsDBNull.
        cmd.Parameters.AddWithValue("@tokenUsageJson",
            remediation.TokenUsage != null ? JsonSerializer.Serialize(remediation.TokenUsage) : DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);

        _logger.LogDebug(
            "Saved remediation {Id} for fingerprint {Key}",
            remediation.RemediationId, remediation.FingerprintKey);
    }

    /// <summary>
    /// Returns null when no row matches; at most one row can match because remediation_id is the
    /// primary key.
    /// </summary>
    public async Task<RemediationResult?> GetRemediationAsync(
        string remediationId,
        CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM remediations WHERE remediation_id = @id";
        cmd.Parameters.AddWithValue("@id", remediationId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (await reader.ReadAsync(ct))
            return ReadRemediation(reader);

        return null;
    }

    /// <summary>
    /// Picks the newest row for the fingerprint by the text order of generated_at, or returns null
    /// when the fingerprint has no rows.
    /// </summary>
    public async Task<RemediationResult?> GetLatestForFingerprintAsync(
        string fingerprintKey,
        CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT * FROM remediations
            WHERE fingerprint_key = @key
            ORDER BY generated_at DESC
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@key", fingerprintKey);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (await reader.ReadAsync(ct))
            return ReadRemediation(reader);

        return null;
    }

    /// <summary>
    /// Builds the WHERE clause from only the filters that are set and joins them with AND. An empty
    /// query therefore pages through all rows, newest first.
    /// </summary>
    public async Task<IReadOnlyList<RemediationResult>> QueryRemediationsAsync(
        RemediationQuery query,
        CancellationToken ct = default)
    {
        await using var scope = await OpenScopeAsync(ct);
        await using var cmd = scope.Connection.CreateCommand();

        var conditions = new List<string>();

        if (query.InterfaceId != null)
        {
            conditions.Add("interface_id = @interfaceId");
            cmd.Parameters.AddWithValue("@interfaceId", query.InterfaceId);
        }

        if (query.FingerprintKey != null)
        {
            conditions.Add("fingerprint_key = @fingerprintKey");
            cmd.Parameters.AddWithValue("@fingerprintKey", query.FingerprintKey);
        }

        if (query.AiEnriched.HasValue)
        {
            conditions.Add("ai_enriched = @aiEnriched");
            cmd.Parameters.AddWithValue("@aiEnriched", query.AiEnriched.Value ? 1 : 0);
        }

        if (query.FromTime.HasValue)
        {
            conditions.Add("generated_at >= @from");
            cmd.Parameters.AddWithValue("@from", query.FromTime.Value.ToString("o"));
        }

        if (query.ToTime.HasValue)
        {
            conditions.Add("generated_at <= @to");
            cmd.Parameters.AddWithValue("@to", query.ToTime.Value.ToString("o"));
        }

        // Only fixed condition strings are interpolated into the SQL; every filter value travels
        // as a parameter.
        var whereClause = conditions.Count > 0
            ? "WHERE " + string.Join(" AND ", conditions) : "";
        cmd.CommandText =
            $"""
            SELECT * FROM remediations
            {whereClause}
            ORDER BY generated_at DESC
            LIMIT @limit OFFSET @offset
            """;
        // For example, Limit 20 with Offset 40 yields the 41st to 60th newest matching rows;
        // SQLite treats a negative LIMIT as no upper bound.
        cmd.Parameters.AddWithValue("@limit", query.Limit);
        cmd.Parameters.AddWithValue("@offset", query.Offset);

        var results = new List<RemediationResult>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            results.Add(ReadRemediation(reader));

        return results;
    }

    /// <summary>
    /// Maps the reader's current row back to a RemediationResult, looking up columns by name so the
    /// column order of SELECT * does not matter.
    /// </summary>
    private static RemediationResult ReadRemediation(SqliteDataReader reader)
    {
        var stepsJson = reader.GetString(reader.GetOrdinal("recommended_steps"));
        var refsJson = reader.GetString(reader.GetOrdinal("hl7_spec_references"));

        // A stored JSON null deserializes to null and falls back to an empty array, so callers
        // never see a null list.
        var steps = JsonSerializer.Deserialize<string[]>(stepsJson) ?? [];
        var refs = JsonSerializer.Deserialize<string[]>(refsJson) ?? [];

        TokenUsageRecord? tokenUsage = null;
        var tokenUsageOrd = reader.GetOrdinal("token_usage_json");
        if (!reader.IsDBNull(tokenUsageOrd))
        {
            tokenUsage = JsonSerializer.Deserialize<TokenUsageRecord>(
                reader.GetString(tokenUsageOrd));
        }

        // DateTime.Parse with RoundtripKind restores the Utc, Local or Unspecified kind written by
        // the "o" format.
        return new RemediationResult
        {
            RemediationId = reader.GetString(reader.GetOrdinal("remediation_id")),
            FingerprintKey = reader.GetString(reader.GetOrdinal("fingerprint_key")),
            InterfaceId = reader.GetString(reader.GetOrdinal("interface_id")),
            Explanation = reader.GetString(reader.GetOrdinal("explanation")),
            LikelyRootCause = reader.GetString(reader.GetOrdinal("likely_root_cause")),
            RecommendedSteps = steps,
            Hl7SpecReferences = refs,
            Confidence = reader.GetDouble(reader.GetOrdinal("confidence")),
            AiEnriched = reader.GetInt32(reader.GetOrdinal("ai_enriched")) == 1,
            GeneratedAt = DateTime.Parse(
                reader.GetString(reader.GetOrdinal("generated_at")),
                null,
                DateTimeStyles.RoundtripKind),
            TokenUsage = tokenUsage
        };
    }

    /// <summary>
    /// Pairs a connection with a flag saying whether disposing the scope should also dispose the
    /// connection.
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

        public async ValueTask DisposeAsync()
        {
            // A borrowed shared connection stays open for later calls; only connections this
            // repository opened itself are disposed.
            if (_owned)
            {
                await Connection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// The shared connection is returned without being opened here, so it must already be open when
    /// commands run on it.
    /// </summary>
    private async Task<ConnectionScope> OpenScopeAsync(CancellationToken ct)
    {
        if (_sharedConnection != null)
        {
            return new ConnectionScope(_sharedConnection, owned: false);
        }

        // In connection-string mode each call gets a fresh connection, opened here and owned by
        // the returned scope.
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        return new ConnectionScope(conn, owned: true);
    }
}
