using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Loft.Data.Migrations;

namespace Belrorex.Loft.Data;

/// <summary>
/// SQLite implementation of <see cref="ILoftRepository"/>, the fallback when no PostgreSQL
/// connection string is configured. Its tables are those of <see cref="SqliteMigrationRunner"/>,
/// applied on first use. Ids are stored as text and timestamps as round-trip UTC text, so
/// buckets and receive times sort and compare as strings.
/// </summary>
public sealed class SqliteLoftRepository : ILoftRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _connectionString;
    private readonly ILogger<SqliteLoftRepository> _logger;
    private readonly SemaphoreSlim _migrationLock = new(1, 1);
    private bool _migrated;

    public SqliteLoftRepository(string dbPath, ILogger<SqliteLoftRepository> logger)
    {
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        _connectionString = $"Data Source={dbPath}";
        _logger = logger;
    }

    // ── Interface Management ──

    public async Task<Result<LoftInterface>> CreateInterfaceAsync(CreateInterfaceRequest request, CancellationToken ct = default)
    {
        try
        {
            var now = DateTime.UtcNow;
            var created = new LoftInterface
            {
                Id = Guid.NewGuid(),
                OrgId = request.OrgId,
                Name = request.Name,
                DirectoryPath = request.DirectoryPath,
                VendorProfile = request.VendorProfile,
                CreatedAt = now,
                UpdatedAt = now
            };

            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, @"INSERT INTO loft_interfaces (id, org_id, name, directory_path, vendor_profile, status, created_at, updated_at)
VALUES (@id, @orgId, @name, @directoryPath, @vendorProfile, @status, @createdAt, @updatedAt)",
                ("@id", created.Id.ToString()), ("@orgId", created.OrgId.ToString()), ("@name", created.Name),
                ("@directoryPath", created.DirectoryPath), ("@vendorProfile", created.VendorProfile), ("@status", created.Status),
                ("@createdAt", Text(now)), ("@updatedAt", Text(now)));
            await cmd.ExecuteNonQueryAsync(ct);
            return Result<LoftInterface>.Success(created);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create interface {Name}", request.Name);
            return Result<LoftInterface>.Failure($"Failed to create interface: {ex.Message}");
        }
    }

    public async Task<Result<IReadOnlyList<LoftInterface>>> GetInterfacesAsync(Guid orgId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, InterfaceSelect + " WHERE org_id = @orgId ORDER BY name", ("@orgId", orgId.ToString()));
            var results = new List<LoftInterface>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                results.Add(MapInterface(reader));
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
            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, InterfaceSelect + " WHERE id = @id", ("@id", id.ToString()));
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
                return Result<LoftInterface>.Failure($"Interface {id} not found");
            return Result<LoftInterface>.Success(MapInterface(reader));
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
            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, @"UPDATE loft_interfaces
SET name           = COALESCE(@name, name),
    directory_path = COALESCE(@directoryPath, directory_path),
    vendor_profile = COALESCE(@vendorProfile, vendor_profile),
    status         = COALESCE(@status, status),
    updated_at     = @updatedAt
WHERE id = @id",
                ("@id", id.ToString()), ("@name", request.Name), ("@directoryPath", request.DirectoryPath),
                ("@vendorProfile", request.VendorProfile), ("@status", request.Status), ("@updatedAt", Text(DateTime.UtcNow)));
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
            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, "DELETE FROM loft_interfaces WHERE id = @id", ("@id", id.ToString()));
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
            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, @"INSERT INTO loft_messages (id, interface_id, file_path, message_type, validation_status,
    error_count, warning_count, processing_time_ms, received_at)
VALUES (@id, @interfaceId, @filePath, @messageType, @validationStatus,
    @errorCount, @warningCount, @processingTimeMs, @receivedAt)",
                ("@id", (record.Id == Guid.Empty ? Guid.NewGuid() : record.Id).ToString()),
                ("@interfaceId", record.InterfaceId.ToString()), ("@filePath", record.FilePath),
                ("@messageType", record.MessageType), ("@validationStatus", record.ValidationStatus),
                ("@errorCount", record.ErrorCount), ("@warningCount", record.WarningCount),
                ("@processingTimeMs", record.ProcessingTimeMs),
                ("@receivedAt", Text(record.ReceivedAt == default ? DateTime.UtcNow : record.ReceivedAt)));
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
        try
        {
            var sql = @"SELECT id, interface_id, file_path, message_type, validation_status,
       error_count, warning_count, processing_time_ms, received_at
FROM loft_messages
WHERE interface_id = @interfaceId";
            var parameters = new List<(string, object?)> { ("@interfaceId", query.InterfaceId.ToString()) };
            if (query.MessageType is not null) { sql += " AND message_type = @messageType"; parameters.Add(("@messageType", query.MessageType)); }
            if (query.ValidationStatus is not null) { sql += " AND validation_status = @validationStatus"; parameters.Add(("@validationStatus", query.ValidationStatus)); }
            if (query.From.HasValue) { sql += " AND received_at >= @from"; parameters.Add(("@from", Text(query.From.Value))); }
            if (query.To.HasValue) { sql += " AND received_at <= @to"; parameters.Add(("@to", Text(query.To.Value))); }
            sql += " ORDER BY received_at DESC LIMIT @limit OFFSET @offset";
            parameters.Add(("@limit", query.Limit));
            parameters.Add(("@offset", query.Offset));

            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, sql, parameters.ToArray());
            var results = new List<MessageRecord>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                results.Add(new MessageRecord
                {
                    Id = Guid.Parse(reader.GetString(0)),
                    InterfaceId = Guid.Parse(reader.GetString(1)),
                    FilePath = reader.GetString(2),
                    MessageType = reader.IsDBNull(3) ? null : reader.GetString(3),
                    ValidationStatus = reader.GetString(4),
                    ErrorCount = reader.GetInt32(5),
                    WarningCount = reader.GetInt32(6),
                    ProcessingTimeMs = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                    ReceivedAt = Time(reader.GetString(8))
                });
            }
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
        if (errors.Count == 0) return Result.Success();

        try
        {
            await using var conn = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
            foreach (var error in errors)
            {
                await using var cmd = Command(conn, @"INSERT INTO loft_validation_errors (id, message_id, severity, code, location, description, created_at)
VALUES (@id, @messageId, @severity, @code, @location, @description, @createdAt)",
                    ("@id", (error.Id == Guid.Empty ? Guid.NewGuid() : error.Id).ToString()),
                    ("@messageId", error.MessageId.ToString()), ("@severity", error.Severity), ("@code", error.Code),
                    ("@location", error.Location), ("@description", error.Description),
                    ("@createdAt", Text(error.CreatedAt == default ? DateTime.UtcNow : error.CreatedAt)));
                cmd.Transaction = tx;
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
            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, @"INSERT INTO loft_alerts (id, interface_id, org_id, severity, alert_type, summary, details,
    acknowledged, acknowledged_by, acknowledged_at, created_at)
VALUES (@id, @interfaceId, @orgId, @severity, @alertType, @summary, @details,
    @acknowledged, @acknowledgedBy, @acknowledgedAt, @createdAt)",
                ("@id", (alert.Id == Guid.Empty ? Guid.NewGuid() : alert.Id).ToString()),
                ("@interfaceId", alert.InterfaceId.ToString()), ("@orgId", alert.OrgId.ToString()),
                ("@severity", alert.Severity), ("@alertType", alert.AlertType), ("@summary", alert.Summary),
                ("@details", alert.Details is null ? null : JsonSerializer.Serialize(alert.Details, JsonOptions)),
                ("@acknowledged", alert.Acknowledged ? 1 : 0), ("@acknowledgedBy", alert.AcknowledgedBy?.ToString()),
                ("@acknowledgedAt", alert.AcknowledgedAt is { } at ? Text(at) : null),
                ("@createdAt", Text(alert.CreatedAt == default ? DateTime.UtcNow : alert.CreatedAt)));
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
        try
        {
            var sql = @"SELECT id, interface_id, org_id, severity, alert_type, summary, details,
       acknowledged, acknowledged_by, acknowledged_at, created_at
FROM loft_alerts
WHERE org_id = @orgId";
            var parameters = new List<(string, object?)> { ("@orgId", query.OrgId.ToString()) };
            if (query.InterfaceId.HasValue) { sql += " AND interface_id = @interfaceId"; parameters.Add(("@interfaceId", query.InterfaceId.Value.ToString())); }
            if (query.Severity is not null) { sql += " AND severity = @severity"; parameters.Add(("@severity", query.Severity)); }
            if (query.AlertType is not null) { sql += " AND alert_type = @alertType"; parameters.Add(("@alertType", query.AlertType)); }
            if (query.Acknowledged.HasValue) { sql += " AND acknowledged = @acknowledged"; parameters.Add(("@acknowledged", query.Acknowledged.Value ? 1 : 0)); }
            if (query.From.HasValue) { sql += " AND created_at >= @from"; parameters.Add(("@from", Text(query.From.Value))); }
            if (query.To.HasValue) { sql += " AND created_at <= @to"; parameters.Add(("@to", Text(query.To.Value))); }
            sql += " ORDER BY created_at DESC LIMIT @limit OFFSET @offset";
            parameters.Add(("@limit", query.Limit));
            parameters.Add(("@offset", query.Offset));

            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, sql, parameters.ToArray());
            var results = new List<AlertRecord>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                results.Add(new AlertRecord
                {
                    Id = Guid.Parse(reader.GetString(0)),
                    InterfaceId = Guid.Parse(reader.GetString(1)),
                    OrgId = Guid.Parse(reader.GetString(2)),
                    Severity = reader.GetString(3),
                    AlertType = reader.GetString(4),
                    Summary = reader.GetString(5),
                    Details = reader.IsDBNull(6) ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(reader.GetString(6)),
                    Acknowledged = reader.GetInt64(7) != 0,
                    AcknowledgedBy = reader.IsDBNull(8) ? null : Guid.Parse(reader.GetString(8)),
                    AcknowledgedAt = reader.IsDBNull(9) ? null : Time(reader.GetString(9)),
                    CreatedAt = Time(reader.GetString(10))
                });
            }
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
            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, @"UPDATE loft_alerts
SET acknowledged = 1, acknowledged_by = @userId, acknowledged_at = @at
WHERE id = @alertId",
                ("@alertId", alertId.ToString()), ("@userId", userId.ToString()), ("@at", Text(DateTime.UtcNow)));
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
    /// Upserts a 1-minute bucket; counters accumulate on conflict and the average is combined
    /// the same way as the PostgreSQL repository does it.
    /// </summary>
    public async Task<Result> RecordMetricBucketAsync(MetricBucket bucket, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, @"INSERT INTO loft_metrics_1m (interface_id, bucket, messages_total, messages_passed,
    messages_failed, messages_warned, avg_processing_ms)
VALUES (@interfaceId, @bucket, @messagesTotal, @messagesPassed, @messagesFailed, @messagesWarned, @avgProcessingMs)
ON CONFLICT (interface_id, bucket) DO UPDATE
SET messages_total  = loft_metrics_1m.messages_total  + excluded.messages_total,
    messages_passed = loft_metrics_1m.messages_passed + excluded.messages_passed,
    messages_failed = loft_metrics_1m.messages_failed + excluded.messages_failed,
    messages_warned = loft_metrics_1m.messages_warned + excluded.messages_warned,
    avg_processing_ms = CASE
        WHEN excluded.avg_processing_ms IS NULL THEN loft_metrics_1m.avg_processing_ms
        WHEN loft_metrics_1m.avg_processing_ms IS NULL THEN excluded.avg_processing_ms
        ELSE (loft_metrics_1m.avg_processing_ms + excluded.avg_processing_ms) / 2.0
    END",
                ("@interfaceId", bucket.InterfaceId.ToString()), ("@bucket", Text(bucket.Bucket)),
                ("@messagesTotal", bucket.MessagesTotal), ("@messagesPassed", bucket.MessagesPassed),
                ("@messagesFailed", bucket.MessagesFailed), ("@messagesWarned", bucket.MessagesWarned),
                ("@avgProcessingMs", bucket.AvgProcessingMs));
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
        try
        {
            var hourly = query.Granularity == "1h";
            var sql = $@"SELECT interface_id, bucket, messages_total, messages_passed, messages_failed,
       {(hourly ? "0 AS messages_warned" : "messages_warned")}, avg_processing_ms
FROM {(hourly ? "loft_metrics_1h" : "loft_metrics_1m")}
WHERE interface_id = @interfaceId AND bucket >= @from AND bucket <= @to
ORDER BY bucket";

            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, sql,
                ("@interfaceId", query.InterfaceId.ToString()), ("@from", Text(query.From)), ("@to", Text(query.To)));
            var results = new List<MetricBucket>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                results.Add(new MetricBucket
                {
                    InterfaceId = Guid.Parse(reader.GetString(0)),
                    Bucket = Time(reader.GetString(1)),
                    MessagesTotal = reader.GetInt32(2),
                    MessagesPassed = reader.GetInt32(3),
                    MessagesFailed = reader.GetInt32(4),
                    MessagesWarned = reader.GetInt32(5),
                    AvgProcessingMs = reader.IsDBNull(6) ? null : reader.GetDouble(6)
                });
            }
            return Result<IReadOnlyList<MetricBucket>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get metrics for interface {InterfaceId}", query.InterfaceId);
            return Result<IReadOnlyList<MetricBucket>>.Failure($"Failed to get metrics: {ex.Message}");
        }
    }

    /// <summary>
    /// Rolls every fully elapsed hour of minute buckets into loft_metrics_1h; the open hour is
    /// left out and repeated runs overwrite the hourly rows with fresh totals.
    /// </summary>
    public async Task AggregateHourlyMetricsAsync(CancellationToken ct = default)
    {
        try
        {
            var now = DateTime.UtcNow;
            var currentHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);

            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, @"INSERT INTO loft_metrics_1h (interface_id, bucket, messages_total, messages_passed,
    messages_failed, avg_processing_ms)
SELECT interface_id,
       substr(bucket, 1, 13) || ':00:00.0000000Z',
       SUM(messages_total), SUM(messages_passed), SUM(messages_failed), AVG(avg_processing_ms)
FROM loft_metrics_1m
WHERE bucket < @currentHour
GROUP BY interface_id, substr(bucket, 1, 13)
ON CONFLICT (interface_id, bucket) DO UPDATE
SET messages_total    = excluded.messages_total,
    messages_passed   = excluded.messages_passed,
    messages_failed   = excluded.messages_failed,
    avg_processing_ms = excluded.avg_processing_ms",
                ("@currentHour", Text(currentHour)));
            var rows = await cmd.ExecuteNonQueryAsync(ct);
            _logger.LogDebug("Aggregated hourly metrics: {Rows} buckets upserted", rows);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to aggregate hourly metrics");
        }
    }

    public async Task PurgeOldDataAsync(TimeSpan messageRetention, TimeSpan minuteMetricsRetention, CancellationToken ct = default)
    {
        try
        {
            var now = DateTime.UtcNow;
            await using var conn = await OpenAsync(ct);

            await using (var cmd = Command(conn, "DELETE FROM loft_messages WHERE received_at < @cutoff", ("@cutoff", Text(now - messageRetention))))
            {
                var rows = await cmd.ExecuteNonQueryAsync(ct);
                _logger.LogDebug("Purged {Rows} old message records", rows);
            }

            // Minute rows go by whole hours, so the hourly roll-up never re-sums a partly purged hour.
            var minuteCutoff = now - minuteMetricsRetention;
            await using (var cmd = Command(conn, "DELETE FROM loft_metrics_1m WHERE bucket < @cutoff", ("@cutoff", Text(minuteCutoff.AddTicks(-(minuteCutoff.Ticks % TimeSpan.TicksPerHour))))))
            {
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

    public async Task<bool> IsHealthyAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = await OpenAsync(ct);
            await using var cmd = Command(conn, "SELECT 1");
            await cmd.ExecuteScalarAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Database health check failed");
            return false;
        }
    }

    public ValueTask DisposeAsync()
    {
        _migrationLock.Dispose();
        return ValueTask.CompletedTask;
    }

    private const string InterfaceSelect =
        "SELECT id, org_id, name, directory_path, vendor_profile, status, created_at, updated_at FROM loft_interfaces";

    private static LoftInterface MapInterface(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString(0)),
        OrgId = Guid.Parse(reader.GetString(1)),
        Name = reader.GetString(2),
        DirectoryPath = reader.GetString(3),
        VendorProfile = reader.IsDBNull(4) ? null : reader.GetString(4),
        Status = reader.GetString(5),
        CreatedAt = Time(reader.GetString(6)),
        UpdatedAt = Time(reader.GetString(7))
    };

    /// <summary>Round-trip UTC text; an unspecified kind is taken as UTC.</summary>
    private static string Text(DateTime value) =>
        (value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime()).ToString("O", CultureInfo.InvariantCulture);

    private static DateTime Time(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static SqliteCommand Command(SqliteConnection conn, string sql, params (string Name, object? Value)[] parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Opens a connection, applying the schema migrations once per instance first; a failed
    /// migration is retried on the next call.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        if (!_migrated)
        {
            await _migrationLock.WaitAsync(ct);
            try
            {
                if (!_migrated)
                {
                    await new SqliteMigrationRunner(_connectionString, _logger).RunMigrationsAsync();
                    _migrated = true;
                }
            }
            finally
            {
                _migrationLock.Release();
            }
        }

        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var pragma = conn.CreateCommand();
        // Pooled connections keep the migration runner's foreign_keys=ON; like the PostgreSQL
        // schema, messages are recorded whether or not their interface is registered, so the
        // repository's connections leave foreign keys unenforced.
        pragma.CommandText = "PRAGMA busy_timeout=5000; PRAGMA foreign_keys=OFF;";
        await pragma.ExecuteNonQueryAsync(ct);
        return conn;
    }
}
