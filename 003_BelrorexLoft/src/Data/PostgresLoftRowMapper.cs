using System.Text.Json;
using Npgsql;

namespace Belrorex.Loft.Data;

/// <summary>
/// Maps rows read by <see cref="PostgresLoftRepository"/> into the Loft data records. Each map
/// reads the columns by the ordinals of the SELECT lists in the repository and
/// <see cref="PostgresLoftQueryBuilder"/>.
/// </summary>
internal static class PostgresLoftRowMapper
{
    /// <summary>id, org_id, name, directory_path, vendor_profile, status, created_at, updated_at.</summary>
    public static LoftInterface MapInterface(NpgsqlDataReader reader) => new()
    {
        Id = reader.GetGuid(0),
        OrgId = reader.GetGuid(1),
        Name = reader.GetString(2),
        DirectoryPath = reader.GetString(3),
        VendorProfile = reader.IsDBNull(4) ? null : reader.GetString(4),
        Status = reader.IsDBNull(5) ? "unknown" : reader.GetString(5),
        CreatedAt = reader.GetDateTime(6),
        UpdatedAt = reader.GetDateTime(7)
    };

    /// <summary>
    /// id, interface_id, file_path, message_type, validation_status, error_count, warning_count,
    /// processing_time_ms, received_at.
    /// </summary>
    public static MessageRecord MapMessage(NpgsqlDataReader reader) => new()
    {
        Id = reader.GetGuid(0),
        InterfaceId = reader.GetGuid(1),
        FilePath = reader.GetString(2),
        MessageType = reader.IsDBNull(3) ? null : reader.GetString(3),
        ValidationStatus = reader.GetString(4),
        ErrorCount = reader.GetInt32(5),
        WarningCount = reader.GetInt32(6),
        ProcessingTimeMs = reader.IsDBNull(7) ? null : reader.GetInt32(7),
        ReceivedAt = reader.GetDateTime(8)
    };

    /// <summary>
    /// id, interface_id, org_id, severity, alert_type, summary, details (jsonb), acknowledged,
    /// acknowledged_by, acknowledged_at, created_at.
    /// </summary>
    public static AlertRecord MapAlert(NpgsqlDataReader reader) => new()
    {
        Id = reader.GetGuid(0),
        InterfaceId = reader.GetGuid(1),
        OrgId = reader.GetGuid(2),
        Severity = reader.GetString(3),
        AlertType = reader.GetString(4),
        Summary = reader.GetString(5),
        Details = reader.IsDBNull(6) ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(reader.GetString(6)),
        Acknowledged = reader.GetBoolean(7),
        AcknowledgedBy = reader.IsDBNull(8) ? null : reader.GetGuid(8),
        AcknowledgedAt = reader.IsDBNull(9) ? null : reader.GetDateTime(9),
        CreatedAt = reader.GetDateTime(10)
    };

    /// <summary>
    /// interface_id, bucket, messages_total, messages_passed, messages_failed, messages_warned,
    /// avg_processing_ms.
    /// </summary>
    public static MetricBucket MapMetricBucket(NpgsqlDataReader reader) => new()
    {
        InterfaceId = reader.GetGuid(0),
        Bucket = reader.GetDateTime(1),
        MessagesTotal = reader.GetInt32(2),
        MessagesPassed = reader.GetInt32(3),
        MessagesFailed = reader.GetInt32(4),
        MessagesWarned = reader.GetInt32(5),
        AvgProcessingMs = reader.IsDBNull(6) ? null : Convert.ToDouble(reader.GetValue(6))
    };
}
