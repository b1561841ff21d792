/*
 * Defines immutable records exchanged by the bridge: profile and analytics counts, a DDL upload
 * request with its resulting schema and warnings, library schema summaries, export file maps and a
 * compliance result. The records hold no logic. Required members must be set in an object
 * initializer, and collection members default to empty rather than null.
 */
namespace Belrorex.Bridge.Contracts;

// ========== Profile & Analytics ==========

public record FlockProfileResponse
{
    public required string Name { get; init; }
    public int TableCount { get; init; }
    public long RowCount { get; init; }
    public DateTime CreatedAt { get; init; }
}

public record FlockAnalyticsResponse
{
    public int TotalPatients { get; init; }
    public int TotalDiagnoses { get; init; }
    public int TotalLabResults { get; init; }
    /// <summary>
    /// Each distribution maps a string key to an integer count and starts as an empty dictionary.
    /// </summary>
    public Dictionary<string, int> SexDistribution { get; init; } = new();
    public Dictionary<string, int> RaceDistribution { get; init; } = new();
    public Dictionary<string, int> AgeGroupDistribution { get; init; } = new();
    public Dictionary<string, int> TopDiagnoses { get; init; } = new();
}

// ========== DDL Upload ==========

public record FlockUploadDdlRequest
{
    public required string Ddl { get; init; }
    /// <summary>
    /// Provider is "postgres" when the caller leaves it unset.
    /// </summary>
    public string Provider { get; init; } = "postgres";
}

public record FlockDdlUploadResponse
{
    public required FlockSchemaResponse Schema { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

// ========== Library ==========

public record FlockLibrarySchemaSummary
{
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    public required string Category { get; init; }
    public required string Description { get; init; }
    public int TableCount { get; init; }
    public int RelationshipCount { get; init; }
    public required string Version { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = [];
}

// ========== Export & Compliance ==========

public record FlockExportResponse
{
    public required string Format { get; init; }
    /// <summary>
    /// Required, so an export response cannot be built without a file map.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Files { get; init; }
}

public record FlockComplianceResponse
{
    public required string JobId { get; init; }
    public bool PhiDetected { get; init; }
    /// <summary>
    /// Unless the initializer sets them, SyntheticDataOnly is true and Timestamp is the UTC time
    /// when the record is created.
    /// </summary>
    public bool SyntheticDataOnly { get; init; } = true;
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public IReadOnlyList<string> Details { get; init; } = [];
}
