/*
 * Stores interfaces, message records, validation errors, alerts and per-minute metrics in
 * PostgreSQL, and reads them back. Each method except DisposeAsync borrows a pooled connection
 * from the injected data source and runs one statement, or one transaction of inserts. Any
 * exception becomes a logged Failure result; the maintenance methods instead log and return
 * normally, and the health check returns false. Rows are turned into objects by
 * PostgresLoftRowMapper, and the filtered message, alert and metric SELECTs come from
 * PostgresLoftQueryBuilder, so column lists there must match what the mapper reads. Minute buckets
 * written by RecordMetricBucketAsync are rolled into hourly rows by AggregateHourlyMetricsAsync
 * and later deleted by PurgeOldDataAsync.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Npgsql;
using Belrorex.Core;

namespace Belrorex.Loft.Data;

/// <summary>
/// Postgres implementation of <see cref="ILoftRepository"/> using raw Npgsql.
///
/// This class is responsible for its own connection lifecycle. It injects an
/// <see cref="NpgsqlDataSource"/> (which owns the connection pool) and
/// opens/closes a connection per method call.
///
/// Notes on the SQL:
///   1. JSONB columns (details) are written by passing serialized JSON as a parameter
///      and casting it with <c>::jsonb</c> in the statement.
///   2. The metrics_1m UPSERT with averaged processing time is a single-statement
///      PostgreSQL operation.
/// </summary>
public sealed class PostgresLoftRepository : ILoftRepository, IAsyncDisposable
{
    /// <summary>
    /// Camel-case naming decides the keys of the JSON written to alerts.details, so changing this
    /// policy would give new rows different keys from rows already stored.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Owns the connection pool every method draws from; DisposeAsync disposes it, after which no
    /// method can open a connection.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;
    /// <summary>
    /// Failures are logged as errors, except the health check, which logs a warning; purge and
    /// roll-up row counts are logged at debug level.
    /// </summary>
    private readonly ILogger<PostgresLoftRepository> _logger;

    /// <summary>
    /// Stores both dependencies as given; no connection is opened until a method runs.
    /// </summary>
    public PostgresLoftRepository(NpgsqlDataSource dataSource, ILogger<PostgresLoftRepository> logger)
    {
        _dataSource = dataSource;
        _logger = logger;
    }

    // ── Interface Management ──

    public async Task<Result<LoftInterface>> CreateInterfaceAsync(CreateInterfaceRequest request, CancellationToken ct = default)
    {
        try
        {
            // The connection goes back to the pool when this scope ends; the reader is declared
            // later, so it is disposed first.
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // status, created_at and updated_at are not supplied, so the table fills them and
            // RETURNING sends them back to the mapper without a second query.
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO interfaces (org_id, name, directory_path, vendor_profile)
VALUES (@orgId, @name, @directoryPath, @vendorProfile)
RETURNING id, org_id, name, directory_path, vendor_profile, status, created_at, updated_at", conn);

            cmd.Parameters.AddWithValue("orgId", request.OrgId);
            cmd.Parameters.AddWithValue("name", request.Name);
            cmd.Parameters.AddWithValue("directoryPath", request.DirectoryPath);
            // ADO.NET expects DBNull.Value rather than null for SQL NULL, so a missing vendor
            // profile is stored as NULL.
            cmd.Parameters.AddWithValue("vendorProfile", request.VendorProfile ?? (object)DBNull.Value);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // Advances to the single row the INSERT returns so the mapper reads it from the
            // reader's current position.
            await reader.ReadAsync(ct);
            return Result<LoftInterface>.Success(PostgresLoftRowMapper.MapInterface(reader));
        }
        catch (Exception ex)
        {
            // Only the name goes to the log; the caller gets the exception message inside the
            // Failure text.
            _logger.LogError(ex, "Failed to create interface {Name}", request.Name);
            return Result<LoftInterface>.Failure($"Failed to create interface: {ex.Message}");
        }
    }

    public async Task<Result<IReadOnlyList<LoftInterface>>> GetInterfacesAsync(Guid orgId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"SELECT id, org_id, name, directory_path, vendor_profile, status, created_at, updated_at
FROM interfaces
WHERE org_id = @orgId
ORDER BY name", conn);

            cmd.Parameters.AddWithValue("orgId", orgId);

            // An org with no interfaces yields an empty list wrapped in Success, not a Failure.
            var results = new List<LoftInterface>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                results.Add(PostgresLoftRowMapper.MapInterface(reader));

            return Result<IReadOnlyList<LoftInterface>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get interfaces for org {OrgId}", orgId);
            return Result<IReadOnlyList<LoftInterface>>.Failure($"Failed to get interfaces: {ex.Message}");
        }
    }

    public async Task<Result<LoftInterface>> GetInterfaceAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"SELECT id, org_id, name, directory_path, vendor_profile, status, created_at, updated_at
FROM interfaces
WHERE id = @id", conn);

            cmd.Parameters.AddWithValue("id", id);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // A missing row is a Failure with no log entry; callers can tell it from a database
            // error only by the message text.
            if (!await reader.ReadAsync(ct))
                return Result<LoftInterface>.Failure($"Interface {id} not found");

            return Result<LoftInterface>.Success(PostgresLoftRowMapper.MapInterface(reader));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get interface {Id}", id);
            return Result<LoftInterface>.Failure($"Failed to get interface: {ex.Message}");
        }
    }

    public async Task<Result> UpdateInterfaceAsync(Guid id, UpdateInterfaceRequest request, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // COALESCE treats a null parameter as "keep the current value", so a partial request
            // changes only the fields it sets, and this statement cannot clear vendor_profile back
            // to NULL. updated_at is refreshed from the database clock on every call, even when no
            // field changes.
            await using var cmd = new NpgsqlCommand(@"UPDATE interfaces
SET name            = COALESCE(@name, name),
    directory_path  = COALESCE(@directoryPath, directory_path),
    vendor_profile  = COALESCE(@vendorProfile, vendor_profile),
    status          = COALESCE(@status, status),
    updated_at      = now()
WHERE id = @id", conn);

            cmd.Parameters.AddWithValue("id", id);
            cmd.Parameters.AddWithValue("name", request.Name ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("directoryPath", request.DirectoryPath ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("vendorProfile", request.VendorProfile ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("status", request.Status ?? (object)DBNull.Value);

            // The affected-row count is discarded, so an unknown id still yields Success;
            // DeleteInterfaceAsync and AcknowledgeAlertAsync behave the same way.
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update interface {Id}", id);
            return Result.Failure($"Failed to update interface: {ex.Message}");
        }
    }

    public async Task<Result> DeleteInterfaceAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                "DELETE FROM interfaces WHERE id = @id", conn);

            cmd.Parameters.AddWithValue("id", id);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete interface {Id}", id);
            return Result.Failure($"Failed to delete interface: {ex.Message}");
        }
    }

    // ── Message Volume ──

    public async Task<Result> RecordMessageAsync(MessageRecord record, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO messages (id, interface_id, file_path, message_type, validation_status,
                      error_count, warning_count, processing_time_ms, received_at)
VALUES (@id, @interfaceId, @filePath, @messageType, @validationStatus,
        @errorCount, @warningCount, @processingTimeMs, @receivedAt)", conn);

            // An empty Guid counts as unset and is replaced with a new one, but that generated id
            // is not returned, so a caller that needs the message id for
            // RecordValidationErrorsAsync must set Id itself.
            cmd.Parameters.AddWithValue("id", record.Id == Guid.Empty ? Guid.NewGuid() : record.Id);
            cmd.Parameters.AddWithValue("interfaceId", record.InterfaceId);
            cmd.Parameters.AddWithValue("filePath", record.FilePath);
            cmd.Parameters.AddWithValue("messageType", record.MessageType ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("validationStatus", record.ValidationStatus);
            cmd.Parameters.AddWithValue("errorCount", record.ErrorCount);
            cmd.Parameters.AddWithValue("warningCount", record.WarningCount);
            cmd.Parameters.AddWithValue("processingTimeMs", record.ProcessingTimeMs ?? (object)DBNull.Value);
            // default(DateTime) counts as unset and is replaced with the application's UTC clock,
            // not the database's now().
            cmd.Parameters.AddWithValue("receivedAt", record.ReceivedAt == default ? DateTime.UtcNow : record.ReceivedAt);

            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record message for interface {InterfaceId}", record.InterfaceId);
            return Result.Failure($"Failed to record message: {ex.Message}");
        }
    }

    public async Task<Result<IReadOnlyList<MessageRecord>>> GetMessagesAsync(MessageQuery query, CancellationToken ct = default)
    {
        // Built outside the try, so an exception thrown by the builder reaches the caller instead
        // of becoming a Failure.
        var (sql, parameters) = PostgresLoftQueryBuilder.BuildMessagesQuery(query);

        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn);
            // The builder's parameters are attached unchanged; their names must match the
            // placeholders in the SQL it returned.
            foreach (var p in parameters) cmd.Parameters.Add(p);

            var results = new List<MessageRecord>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                results.Add(PostgresLoftRowMapper.MapMessage(reader));

            return Result<IReadOnlyList<MessageRecord>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get messages for interface {InterfaceId}", query.InterfaceId);
            return Result<IReadOnlyList<MessageRecord>>.Failure($"Failed to get messages: {ex.Message}");
        }
    }

    // ── Validation Errors ──

    public async Task<Result> RecordValidationErrorsAsync(IReadOnlyList<ValidationErrorRecord> errors, CancellationToken ct = default)
    {
        // An empty list returns Success before any connection is opened.
        if (errors.Count == 0) return Result.Success();

        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // All inserts share one transaction. If any insert throws, CommitAsync is skipped and
            // disposing the uncommitted transaction rolls back the rows already inserted, so
            // either the whole list is stored or none of it.
            await using var tx = await conn.BeginTransactionAsync(ct);

            foreach (var error in errors)
            {
                // Each error costs one command and one round trip, all bound to tx so they commit
                // or roll back together.
                await using var cmd = new NpgsqlCommand(
                    @"INSERT INTO validation_errors (id, message_id, severity, code, location, description, created_at)
VALUES (@id, @messageId, @severity, @code, @location, @description, @createdAt)", conn, tx);

                // Same defaults as for messages: an empty id gets a new Guid and a default
                // CreatedAt gets the current UTC time.
                cmd.Parameters.AddWithValue("id", error.Id == Guid.Empty ? Guid.NewGuid() : error.Id);
                cmd.Parameters.AddWithValue("messageId", error.MessageId);
                cmd.Parameters.AddWithValue("severity", error.Severity);
                cmd.Parameters.AddWithValue("code", error.Code ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("location", error.Location ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("description", error.Description);
                cmd.Parameters.AddWithValue("createdAt", error.CreatedAt == default ? DateTime.UtcNow : error.CreatedAt);

                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record {Count} validation errors", errors.Count);
            return Result.Failure($"Failed to record validation errors: {ex.Message}");
        }
    }

    // ── Alerts ──

    public async Task<Result> RecordAlertAsync(AlertRecord alert, CancellationToken ct = default)
    {
        try
        {
            // Serialization runs inside the try, so details that cannot be serialized produce a
            // Failure rather than an exception; null details are stored as SQL NULL.
            var detailsJson = alert.Details is not null
                ? JsonSerializer.Serialize(alert.Details, JsonOptions)
                : null;

            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // The JSON is passed as a text parameter and the ::jsonb cast parses it on the server,
            // so the column holds structured JSON rather than a string.
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO alerts (id, interface_id, org_id, severity, alert_type, summary, details,
                    acknowledged, acknowledged_by, acknowledged_at, created_at)
VALUES (@id, @interfaceId, @orgId, @severity, @alertType, @summary, @details::jsonb,
        @acknowledged, @acknowledgedBy, @acknowledgedAt, @createdAt)", conn);

            // An empty id is replaced with a new Guid and a default CreatedAt with the current UTC
            // time; as with messages, the generated id is not returned.
            cmd.Parameters.AddWithValue("id", alert.Id == Guid.Empty ? Guid.NewGuid() : alert.Id);
            cmd.Parameters.AddWithValue("interfaceId", alert.InterfaceId);
            cmd.Parameters.AddWithValue("orgId", alert.OrgId);
            cmd.Parameters.AddWithValue("severity", alert.Severity);
            cmd.Parameters.AddWithValue("alertType", alert.AlertType);
            cmd.Parameters.AddWithValue("summary", alert.Summary);
            cmd.Parameters.AddWithValue("details", detailsJson ?? (object)DBNull.Value);
            // The three acknowledgement fields are written exactly as given, so an alert can be
            // inserted already acknowledged.
            cmd.Parameters.AddWithValue("acknowledged", alert.Acknowledged);
            cmd.Parameters.AddWithValue("acknowledgedBy", alert.AcknowledgedBy ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("acknowledgedAt", alert.AcknowledgedAt ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("createdAt", alert.CreatedAt == default ? DateTime.UtcNow : alert.CreatedAt);

            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record alert for interface {InterfaceId}", alert.InterfaceId);
            return Result.Failure($"Failed to record alert: {ex.Message}");
        }
    }

    public async Task<Result<IReadOnlyList<AlertRecord>>> GetAlertsAsync(AlertQuery query, CancellationToken ct = default)
    {
        // Built outside the try, so builder exceptions propagate to the caller rather than
        // becoming a Failure.
        var (sql, parameters) = PostgresLoftQueryBuilder.BuildAlertsQuery(query);

        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn);
            foreach (var p in parameters) cmd.Parameters.Add(p);

            var results = new List<AlertRecord>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                results.Add(PostgresLoftRowMapper.MapAlert(reader));

            return Result<IReadOnlyList<AlertRecord>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get alerts for org {OrgId}", query.OrgId);
            return Result<IReadOnlyList<AlertRecord>>.Failure($"Failed to get alerts: {ex.Message}");
        }
    }

    public async Task<Result> AcknowledgeAlertAsync(Guid alertId, Guid userId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // acknowledged_at comes from the database clock via now(), while the inserts default
            // their timestamps from DateTime.UtcNow. Acknowledging twice overwrites the earlier
            // user and time.
            await using var cmd = new NpgsqlCommand(
                @"UPDATE alerts
SET acknowledged    = true,
    acknowledged_by = @userId,
    acknowledged_at = now()
WHERE id = @alertId", conn);

            cmd.Parameters.AddWithValue("alertId", alertId);
            cmd.Parameters.AddWithValue("userId", userId);

            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acknowledge alert {AlertId}", alertId);
            return Result.Failure($"Failed to acknowledge alert: {ex.Message}");
        }
    }

    // ── Metrics ──

    /// <summary>
    /// UPSERTs a 1-minute metric bucket using a single PostgreSQL statement.
    ///
    /// The ON CONFLICT clause handles concurrent or replayed calls for the same
    /// (interface_id, bucket) — counters accumulate rather than overwrite.
    ///
    /// The avg_processing_ms formula (a + b) / 2.0 is an approximation, not a
    /// message-count-weighted average.
    /// </summary>
    public async Task<Result> RecordMetricBucketAsync(MetricBucket bucket, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // Worked example for one bucket: a first call with total 5 and average 10 inserts the
            // row; a second with total 3 and average 20 leaves total 8 and average 15; a third
            // with average 30 gives 22.5, while the plain mean of the three calls is 20. A null
            // incoming average keeps the stored one, and a null stored average takes the incoming
            // one. ON CONFLICT needs a unique constraint or index on (interface_id, bucket).
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO metrics_1m (interface_id, bucket, messages_total, messages_passed,
                        messages_failed, messages_warned, avg_processing_ms)
VALUES (@interfaceId, @bucket, @messagesTotal, @messagesPassed,
        @messagesFailed, @messagesWarned, @avgProcessingMs)
ON CONFLICT (interface_id, bucket) DO UPDATE
SET messages_total    = metrics_1m.messages_total    + EXCLUDED.messages_total,
    messages_passed   = metrics_1m.messages_passed   + EXCLUDED.messages_passed,
    messages_failed   = metrics_1m.messages_failed   + EXCLUDED.messages_failed,
    messages_warned   = metrics_1m.messages_warned   + EXCLUDED.messages_warned,
    avg_processing_ms = CASE
        WHEN EXCLUDED.avg_processing_ms IS NULL THEN metrics_1m.avg_processing_ms
        WHEN metrics_1m.avg_processing_ms IS NULL THEN EXCLUDED.avg_processing_ms
        ELSE (metrics_1m.avg_processing_ms + EXCLUDED.avg_processing_ms) / 2.0
    END", conn);

            cmd.Parameters.AddWithValue("interfaceId", bucket.InterfaceId);
            // The timestamp is stored exactly as given, so calls for the same minute only meet on
            // the conflict key if the caller truncates them to the same value.
            cmd.Parameters.AddWithValue("bucket", bucket.Bucket);
            cmd.Parameters.AddWithValue("messagesTotal", bucket.MessagesTotal);
            cmd.Parameters.AddWithValue("messagesPassed", bucket.MessagesPassed);
            cmd.Parameters.AddWithValue("messagesFailed", bucket.MessagesFailed);
            cmd.Parameters.AddWithValue("messagesWarned", bucket.MessagesWarned);
            cmd.Parameters.AddWithValue("avgProcessingMs", bucket.AvgProcessingMs ?? (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record metric bucket for interface {InterfaceId}", bucket.InterfaceId);
            return Result.Failure($"Failed to record metric bucket: {ex.Message}");
        }
    }

    public async Task<Result<IReadOnlyList<MetricBucket>>> GetMetricsAsync(MetricsQuery query, CancellationToken ct = default)
    {
        // Only the SQL comes from the builder here; the three parameters are bound below, so its
        // text must use the names interfaceId, from and to. The call sits outside the try, so
        // builder exceptions propagate.
        var sql = PostgresLoftQueryBuilder.BuildMetricsQuery(query);

        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.AddWithValue("interfaceId", query.InterfaceId);
            cmd.Parameters.AddWithValue("from", query.From);
            cmd.Parameters.AddWithValue("to", query.To);

            var results = new List<MetricBucket>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                results.Add(PostgresLoftRowMapper.MapMetricBucket(reader));

            return Result<IReadOnlyList<MetricBucket>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get metrics for interface {InterfaceId}", query.InterfaceId);
            return Result<IReadOnlyList<MetricBucket>>.Failure($"Failed to get metrics: {ex.Message}");
        }
    }

    /// <summary>
    /// Aggregates any fully-elapsed hour from metrics_1m into metrics_1h.
    ///
    /// "Fully elapsed" means bucket &lt; date_trunc('hour', now()) — the current open hour is
    /// excluded so a partial hourly total is never written. Repeated runs overwrite the
    /// hourly rows with freshly computed totals.
    /// </summary>
    public async Task AggregateHourlyMetricsAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // Each run recomputes every closed hour still present in metrics_1m, not just the
            // latest one, so the work grows with minute retention. For example, at 14:20 the rows
            // from 13:00 to 13:59 and earlier are summed into their hours, while 14:00 to 14:19
            // wait for a later run. AVG skips NULL minute averages and weights each minute equally
            // whatever its message count. No warned count is written to metrics_1h.
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO metrics_1h (interface_id, bucket, messages_total, messages_passed,
                        messages_failed, avg_processing_ms)
SELECT
    interface_id,
    date_trunc('hour', bucket) AS bucket,
    SUM(messages_total)        AS messages_total,
    SUM(messages_passed)       AS messages_passed,
    SUM(messages_failed)       AS messages_failed,
    AVG(avg_processing_ms)     AS avg_processing_ms
FROM metrics_1m
WHERE bucket < date_trunc('hour', now())
GROUP BY interface_id, date_trunc('hour', bucket)
ON CONFLICT (interface_id, bucket) DO UPDATE
SET messages_total    = EXCLUDED.messages_total,
    messages_passed   = EXCLUDED.messages_passed,
    messages_failed   = EXCLUDED.messages_failed,
    avg_processing_ms = EXCLUDED.avg_processing_ms", conn);

            // The count is the number of hourly rows inserted or updated, one per interface per
            // closed hour still in metrics_1m.
            var rows = await cmd.ExecuteNonQueryAsync(ct);
            _logger.LogDebug("Aggregated hourly metrics: {Rows} buckets upserted", rows);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the caller sees a normal completion
            // whether or not the roll-up ran.
            _logger.LogError(ex, "Failed to aggregate hourly metrics");
        }
    }

    public async Task PurgeOldDataAsync(TimeSpan messageRetention, TimeSpan minuteMetricsRetention, CancellationToken ct = default)
    {
        try
        {
            // Read once, so both cutoffs are measured from the same instant.
            var now = DateTime.UtcNow;

            // Both deletes share this connection but no transaction: if the second fails, the
            // message rows already deleted stay deleted.
            await using var conn = await _dataSource.OpenConnectionAsync(ct);

            // Purge old message records.
            await using (var cmd = new NpgsqlCommand(
                "DELETE FROM messages WHERE received_at < @cutoff", conn))
            {
                // The comparison is strict, so a message received exactly at now minus the
                // retention is kept.
                cmd.Parameters.AddWithValue("cutoff", now - messageRetention);
                var rows = await cmd.ExecuteNonQueryAsync(ct);
                _logger.LogDebug("Purged {Rows} old message records", rows);
            }

            // Purge old 1-minute buckets (hourly buckets are not purged here).
            await using (var cmd = new NpgsqlCommand(
                "DELETE FROM metrics_1m WHERE bucket < @cutoff", conn))
            {
                // Minute buckets older than this cutoff are gone for good. Any hour still
                // unaggregated when its minute rows are purged will never reach metrics_1h, so
                // this retention should outlast the roll-up interval. The cutoff falls on a whole
                // hour, so the roll-up never re-sums a partly purged hour.
                var minuteCutoff = now - minuteMetricsRetention;
                // Worked example: with now at 10:47:30 and a 48-hour retention, minuteCutoff is
                // 10:47:30 two days earlier; Ticks % TicksPerHour is 47m30s, which is subtracted
                // to give 10:00:00. The rows from 10:00 onward of that hour survive, so up to an
                // hour beyond the retention is kept.
                cmd.Parameters.AddWithValue("cutoff", minuteCutoff.AddTicks(-(minuteCutoff.Ticks % TimeSpan.TicksPerHour)));
                var rows = await cmd.ExecuteNonQueryAsync(ct);
                _logger.LogDebug("Purged {Rows} old 1m metric buckets", rows);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to purge old data");
        }
    }

    // ── Health ──

    /// <summary>
    /// Opens a connection and executes a trivial scalar query to confirm the database is reachable.
    /// Returns true on success; logs a warning and returns false on any failure.
    /// </summary>
    public async Task<bool> IsHealthyAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand("SELECT 1", conn);
            // The returned value is ignored; completing without an exception is the only signal.
            await cmd.ExecuteScalarAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through ct, is reported as unhealthy instead
            // of being thrown.
            _logger.LogWarning(ex, "Database health check failed");
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // This disposes the data source passed to the constructor, which closes its pool for every
        // other holder of the same instance.
        await _dataSource.DisposeAsync();
    }
}
