/*
 * Reads and writes message correlation keys in Postgres. The three Find methods each filter on one
 * key column, optionally add a received_at lower bound, order by receipt time and cap the row
 * count, then pass the SQL and parameters to ExecuteCorrelatedQueryAsync, which runs the query and
 * maps each row. StoreCorrelationKeyAsync upserts one row per message, and IsHealthyAsync probes
 * connectivity. Every operation opens and disposes its own connection from the shared data source,
 * so no connection state is held between calls. Failures are caught, logged and returned as a
 * failed Result or false rather than thrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using Belrorex.Core;

namespace Belrorex.Loft.Correlation;

/// <summary>
/// Postgres-backed correlation repository. Joins the correlation_keys table against messages and
/// interfaces so callers can return chronologically-ordered cross-interface timelines.
///
/// Tables used:
///   correlation_keys(message_id, patient_id, account_number, control_id, additional_keys_json)
///   messages(id, interface_id, message_type, validation_status, received_at)
///   interfaces(id, name)
/// </summary>
public sealed class PostgresCorrelationRepository : ICorrelationRepository
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly ILogger<PostgresCorrelationRepository> _logger;

    public PostgresCorrelationRepository(NpgsqlDataSource dataSource, ILogger<PostgresCorrelationRepository> logger)
    {
        _dataSource = dataSource;
        _logger = logger;
    }

    public async Task<Result<IReadOnlyList<CorrelatedMessage>>> FindByPatientIdAsync(
        string patientId, DateTime? since, int limit, CancellationToken ct = default)
    {
        // The SELECT prefix is a constant. The text then grows by concatenation, but every value
        // travels as a named parameter, so only the clause shape varies. With since set, the text
        // ends "WHERE ck.patient_id = @pid AND m.received_at >= @since ORDER BY m.received_at ASC
        // LIMIT @limit".
        const string sql = CorrelatedMessageSelect + " WHERE ck.patient_id = @pid";
        var sb = sql;
        var parameters = new List<NpgsqlParameter> { new("pid", patientId) };
        // The since bound is inclusive. When since is null, no time filter applies, and because
        // ordering is ascending the limit keeps the oldest matching rows.
        if (since.HasValue) { sb += " AND m.received_at >= @since"; parameters.Add(new("since", since.Value)); }
        sb += " ORDER BY m.received_at ASC LIMIT @limit";
        parameters.Add(new("limit", limit));
        return await ExecuteCorrelatedQueryAsync(sb, parameters, ct);
    }

    public async Task<Result<IReadOnlyList<CorrelatedMessage>>> FindByAccountNumberAsync(
        string accountNumber, DateTime? since, int limit, CancellationToken ct = default)
    {
        // This has the same shape as FindByPatientIdAsync; only the filtered column and the
        // parameter name differ.
        const string sql = CorrelatedMessageSelect + " WHERE ck.account_number = @acct";
        var sb = sql;
        var parameters = new List<NpgsqlParameter> { new("acct", accountNumber) };
        if (since.HasValue) { sb += " AND m.received_at >= @since"; parameters.Add(new("since", since.Value)); }
        sb += " ORDER BY m.received_at ASC LIMIT @limit";
        parameters.Add(new("limit", limit));
        return await ExecuteCorrelatedQueryAsync(sb, parameters, ct);
    }

    public async Task<Result<IReadOnlyList<CorrelatedMessage>>> FindByControlIdAsync(
        string controlId, DateTime? since, int limit, CancellationToken ct = default)
    {
        // This has the same shape as the other finders, filtering on control_id through @cid.
        const string sql = CorrelatedMessageSelect + " WHERE ck.control_id = @cid";
        var sb = sql;
        var parameters = new List<NpgsqlParameter> { new("cid", controlId) };
        if (since.HasValue) { sb += " AND m.received_at >= @since"; parameters.Add(new("since", since.Value)); }
        sb += " ORDER BY m.received_at ASC LIMIT @limit";
        parameters.Add(new("limit", limit));
        return await ExecuteCorrelatedQueryAsync(sb, parameters, ct);
    }

    public async Task<Result> StoreCorrelationKeyAsync(CorrelationKey key, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // ON CONFLICT on message_id relies on a unique constraint or index on that column.
            // Repeated stores for one message merge: COALESCE keeps the existing value wherever
            // the new one is NULL. So a later call carrying only ControlId fills that column
            // without clearing a stored patient_id.
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO correlation_keys (message_id, patient_id, account_number, control_id, additional_keys_json)
VALUES (@messageId, @patientId, @accountNumber, @controlId, @additional)
ON CONFLICT (message_id) DO UPDATE
SET patient_id           = COALESCE(EXCLUDED.patient_id, correlation_keys.patient_id),
    account_number       = COALESCE(EXCLUDED.account_number, correlation_keys.account_number),
    control_id           = COALESCE(EXCLUDED.control_id, correlation_keys.control_id),
    additional_keys_json = COALESCE(EXCLUDED.additional_keys_json, correlation_keys.additional_keys_json)", conn);
            cmd.Parameters.AddWithValue("messageId", key.MessageId);
            // Null properties are sent as DBNull, so the COALESCE above sees SQL NULL and keeps
            // the stored value.
            cmd.Parameters.AddWithValue("patientId", (object?)key.PatientId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("accountNumber", (object?)key.AccountNumber ?? DBNull.Value);
            cmd.Parameters.AddWithValue("controlId", (object?)key.ControlId ?? DBNull.Value);
            // The jsonb type is set explicitly because the value is a serialized string. A null or
            // empty dictionary becomes NULL, which leaves any earlier stored JSON in place.
            var additionalParam = cmd.Parameters.Add("additional", NpgsqlDbType.Jsonb);
            additionalParam.Value = key.AdditionalKeys is { Count: > 0 }
                ? JsonSerializer.Serialize(key.AdditionalKeys)
                : DBNull.Value;
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            // The message id goes into the structured log, while the caller receives only the
            // exception text inside the Result.
            _logger.LogError(ex, "Failed to store correlation key for message {MessageId}", key.MessageId);
            return Result.Failure($"Failed to store correlation key: {ex.Message}");
        }
    }

    public async Task<bool> IsHealthyAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // SELECT 1 checks only that a connection opens and a query round-trips; no table is
            // touched.
            await using var cmd = new NpgsqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Correlation repository health check failed");
            return false;
        }
    }

    private async Task<Result<IReadOnlyList<CorrelatedMessage>>> ExecuteCorrelatedQueryAsync(
        string sql, List<NpgsqlParameter> parameters, CancellationToken ct)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn);
            // The parameter names must match the @ placeholders that the calling finder wrote into
            // sql.
            cmd.Parameters.AddRange(parameters.ToArray());

            var results = new List<CorrelatedMessage>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                results.Add(MapCorrelatedMessage(reader));

            return Result<IReadOnlyList<CorrelatedMessage>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute correlated message query");
            return Result<IReadOnlyList<CorrelatedMessage>>.Failure($"Query failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The inner joins drop messages without a correlation_keys row, and messages whose
    /// interface_id has no interfaces row. The column order here is what MapCorrelatedMessage reads
    /// by ordinal.
    /// </summary>
    private const string CorrelatedMessageSelect = @"SELECT m.id, m.interface_id, i.name, m.message_type, m.validation_status,
       ck.patient_id, ck.account_number, ck.control_id, m.received_at
FROM messages m
JOIN correlation_keys ck ON m.id = ck.message_id
JOIN interfaces i ON m.interface_id = i.id";

    /// <summary>
    /// Columns are read by ordinal, so positions 0 to 8 must stay aligned with
    /// CorrelatedMessageSelect. Id, interface id, name and received_at are read without null
    /// checks. Nullable text columns become null, except validation_status, which falls back to
    /// "unknown".
    /// </summary>
    private static CorrelatedMessage MapCorrelatedMessage(NpgsqlDataReader r) => new()
    {
        MessageId = r.GetGuid(0),
        InterfaceId = r.GetGuid(1).ToString(),
        InterfaceName = r.GetString(2),
        MessageType = r.IsDBNull(3) ? null : r.GetString(3),
        ValidationStatus = r.IsDBNull(4) ? "unknown" : r.GetString(4),
        PatientId = r.IsDBNull(5) ? null : r.GetString(5),
        AccountNumber = r.IsDBNull(6) ? null : r.GetString(6),
        ControlId = r.IsDBNull(7) ? null : r.GetString(7),
        ReceivedAt = r.GetDateTime(8),
    };
}
