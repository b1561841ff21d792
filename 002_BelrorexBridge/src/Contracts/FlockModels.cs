/*
 * Plain data records for saving a generation config, seeding, cleanup, schema introspection and
 * job status reporting. They hold no logic of their own. Members marked required must be set in an
 * object initializer, and every other member falls back to the default shown or to null.
 */
namespace Belrorex.Bridge.Contracts;

// === Request models ===

public record FlockSaveConfigRequest
{
    public required string Name { get; init; }
    public string? SchemaRef { get; init; }
    /// <summary>
    /// Defaults to 100 when the caller omits it; nothing here rejects zero or negative values.
    /// </summary>
    public int Count { get; init; } = 100;
    public string Format { get; init; } = "sql";
    /// <summary>
    /// Nullable, so an absent seed stays distinct from an explicit 0.
    /// </summary>
    public int? Seed { get; init; }
    public string? GeographicFocus { get; init; }
    public string? EdgeCaseProfile { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so consumers can enumerate it without a null
    /// check.
    /// </summary>
    public List<string> Validations { get; init; } = [];
    public string? ProfileRef { get; init; }
}

public record FlockConfigSummary
{
    public required string Name { get; init; }
}

public record FlockSeedRequest
{
    public required string ConnectionString { get; init; }
    /// <summary>
    /// Falls back to "postgres" when unspecified, the same default the cleanup request uses.
    /// </summary>
    public string Provider { get; init; } = "postgres";
}

public record FlockCleanupRequest
{
    public required string ConnectionString { get; init; }
    public string Provider { get; init; } = "postgres";
}

// === Response models ===

public record FlockSchemaResponse
{
    public required string Provider { get; init; }
    public DateTime IntrospectedAt { get; init; }
    public required IReadOnlyList<FlockTableResponse> Tables { get; init; }
    public string? MermaidDiagram { get; init; }
}

public record FlockTableResponse
{
    public required string Name { get; init; }
    public string? Schema { get; init; }
    public string? Classification { get; init; }
    public int ColumnCount { get; init; }
    public int ForeignKeyCount { get; init; }
}

public record FlockJobResponse
{
    public required string Id { get; init; }
    public required string Status { get; init; }
    public int TotalCount { get; init; }
    public int GeneratedCount { get; init; }
    public double ProgressPercent { get; init; }
    public DateTime StartedAt { get; init; }
    /// <summary>
    /// Nullable, unlike StartedAt, so a job can be reported before it has a completion time.
    /// </summary>
    public DateTime? CompletedAt { get; init; }
    public string? Error { get; init; }
    public int ValidationErrorCount { get; init; }
}
