namespace Belrorex.Loft.Data;

/// <summary>
/// Query parameters for retrieving metric snapshots.
/// </summary>
public record MetricsQuery
{
    public Guid InterfaceId { get; init; }
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    /// <summary>
    /// Granularity is a plain string, so nothing here checks its value; a query that omits it gets
    /// "1m".
    /// </summary>
    public string Granularity { get; init; } = "1m";
}

/// <summary>
/// Aggregated metric bucket returned by query.
/// </summary>
public record MetricBucket
{
    public Guid InterfaceId { get; init; }
    public DateTime Bucket { get; init; }
    public int MessagesTotal { get; init; }
    public int MessagesPassed { get; init; }
    public int MessagesFailed { get; init; }
    public int MessagesWarned { get; init; }
    public double? AvgProcessingMs { get; init; }
}

/// <summary>
/// Query parameters for retrieving alerts.
/// </summary>
public record AlertQuery
{
    public Guid? InterfaceId { get; init; }
    public Guid OrgId { get; init; }
    public string? Severity { get; init; }
    public string? AlertType { get; init; }
    public bool? Acknowledged { get; init; }
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    /// <summary>
    /// With neither set, a query asks for the first 100 alerts; Offset 200 with Limit 100 starts at
    /// the 201st.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int Offset { get; init; } = 0;
}

/// <summary>
/// Validation error record loaded from the database.
/// </summary>
public record ValidationErrorRecord
{
    public Guid Id { get; init; }
    public Guid MessageId { get; init; }
    /// <summary>
    /// Both required members must be set in every object initializer, or the code does not compile.
    /// </summary>
    public required string Severity { get; init; }
    public string? Code { get; init; }
    public string? Location { get; init; }
    public required string Description { get; init; }
    public DateTime CreatedAt { get; init; }
}
