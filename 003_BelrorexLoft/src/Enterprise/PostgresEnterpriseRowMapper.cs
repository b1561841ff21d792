using System.Data.Common;
using System.Text.Json;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Maps rows of the enterprise tables to their records, and roles to their stored text.
/// Columns are read by name, in the column lists the repository selects.
/// </summary>
internal static class PostgresEnterpriseRowMapper
{
    /// <summary>
    /// JSON columns are written in camelCase by the repository; reading is case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Stores a role as its lower-case name, e.g. <see cref="LoftRole.Admin"/> as "admin".
    /// </summary>
    public static string RoleToString(LoftRole role) => role.ToString().ToLowerInvariant();

    /// <summary>
    /// Reads a role stored by <see cref="RoleToString"/>, ignoring case.
    /// </summary>
    public static LoftRole RoleFromString(string value) => Enum.Parse<LoftRole>(value, ignoreCase: true);

    public static RoleAssignment MapRoleAssignment(DbDataReader reader) => new()
    {
        Id = reader.GetGuid(reader.GetOrdinal("id")),
        UserId = reader.GetGuid(reader.GetOrdinal("user_id")),
        OrgId = reader.GetGuid(reader.GetOrdinal("org_id")),
        Role = RoleFromString(reader.GetString(reader.GetOrdinal("role"))),
        ScopeInterfaceId = GetNullableGuid(reader, "scope_interface_id"),
        AssignedBy = GetNullableGuid(reader, "assigned_by"),
        CreatedAt = reader.GetDateTime(reader.GetOrdinal("created_at")),
        UpdatedAt = reader.GetDateTime(reader.GetOrdinal("updated_at")),
    };

    public static AuditLogEntry MapAuditLogEntry(DbDataReader reader) => new()
    {
        Id = reader.GetGuid(reader.GetOrdinal("id")),
        OrgId = reader.GetGuid(reader.GetOrdinal("org_id")),
        UserId = reader.GetGuid(reader.GetOrdinal("user_id")),
        Action = reader.GetString(reader.GetOrdinal("action")),
        ResourceType = GetNullableString(reader, "resource_type"),
        ResourceId = GetNullableString(reader, "resource_id"),
        Details = GetJson<Dictionary<string, object>>(reader, "details"),
        IpAddress = GetNullableString(reader, "ip_address"),
        UserAgent = GetNullableString(reader, "user_agent"),
        CreatedAt = reader.GetDateTime(reader.GetOrdinal("created_at")),
    };

    /// <summary>
    /// Maps the workspace columns only; member and interface lists stay empty.
    /// </summary>
    public static Workspace MapWorkspaceRow(DbDataReader reader) => new()
    {
        Id = reader.GetGuid(reader.GetOrdinal("id")),
        OrgId = reader.GetGuid(reader.GetOrdinal("org_id")),
        Name = reader.GetString(reader.GetOrdinal("name")),
        Description = GetNullableString(reader, "description"),
        CreatedBy = reader.GetGuid(reader.GetOrdinal("created_by")),
        CreatedAt = reader.GetDateTime(reader.GetOrdinal("created_at")),
        UpdatedAt = reader.GetDateTime(reader.GetOrdinal("updated_at")),
    };

    public static SlaDefinition MapSlaDefinition(DbDataReader reader) => new()
    {
        Id = reader.GetGuid(reader.GetOrdinal("id")),
        InterfaceId = reader.GetGuid(reader.GetOrdinal("interface_id")),
        OrgId = reader.GetGuid(reader.GetOrdinal("org_id")),
        UptimeTargetPercent = reader.GetDouble(reader.GetOrdinal("uptime_target_percent")),
        MaxErrorRatePercent = reader.GetDouble(reader.GetOrdinal("max_error_rate_percent")),
        MinMessagesPerHour = reader.GetInt32(reader.GetOrdinal("min_messages_per_hour")),
        MaxProcessingMs = reader.GetInt32(reader.GetOrdinal("max_processing_ms")),
        CreatedBy = GetNullableGuid(reader, "created_by"),
        CreatedAt = reader.GetDateTime(reader.GetOrdinal("created_at")),
        UpdatedAt = reader.GetDateTime(reader.GetOrdinal("updated_at")),
    };

    public static SlaBreach MapSlaBreach(DbDataReader reader) => new()
    {
        Id = reader.GetGuid(reader.GetOrdinal("id")),
        SlaId = reader.GetGuid(reader.GetOrdinal("sla_id")),
        InterfaceId = reader.GetGuid(reader.GetOrdinal("interface_id")),
        OrgId = reader.GetGuid(reader.GetOrdinal("org_id")),
        BreachType = reader.GetString(reader.GetOrdinal("breach_type")),
        Threshold = reader.GetDouble(reader.GetOrdinal("threshold")),
        ActualValue = reader.GetDouble(reader.GetOrdinal("actual_value")),
        Bucket = reader.GetDateTime(reader.GetOrdinal("bucket")),
        Details = GetJson<Dictionary<string, object?>>(reader, "details")!,
        CreatedAt = reader.GetDateTime(reader.GetOrdinal("created_at")),
    };

    public static SsoProviderConfig MapSsoProvider(DbDataReader reader) => new()
    {
        Id = reader.GetGuid(reader.GetOrdinal("id")),
        OrgId = reader.GetGuid(reader.GetOrdinal("org_id")),
        ProviderType = reader.GetString(reader.GetOrdinal("provider_type")),
        DisplayName = reader.GetString(reader.GetOrdinal("display_name")),
        MetadataUrl = GetNullableString(reader, "metadata_url"),
        MetadataXml = GetNullableString(reader, "metadata_xml"),
        ClientId = GetNullableString(reader, "client_id"),
        ClientSecret = GetNullableString(reader, "client_secret"),
        IssuerUrl = GetNullableString(reader, "issuer_url"),
        Enabled = reader.GetBoolean(reader.GetOrdinal("enabled")),
        JitProvisioning = reader.GetBoolean(reader.GetOrdinal("jit_provisioning")),
        CreatedBy = GetNullableGuid(reader, "created_by"),
        CreatedAt = reader.GetDateTime(reader.GetOrdinal("created_at")),
        UpdatedAt = reader.GetDateTime(reader.GetOrdinal("updated_at")),
    };

    private static string? GetNullableString(DbDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    private static Guid? GetNullableGuid(DbDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetGuid(ordinal);
    }

    /// <summary>
    /// A jsonb column arrives as its JSON text; NULL gives null.
    /// </summary>
    private static T? GetJson<T>(DbDataReader reader, string column) where T : class
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : JsonSerializer.Deserialize<T>(reader.GetString(ordinal), JsonOptions);
    }
}
