namespace Belrorex.Loft.Analytics;

/// <summary>
/// Filter query parameters (optional filters)
/// </summary>
public record FilterQuery
{
    /// Filter by interface_id
    public Guid? InterfaceId { get; init; }

    /// Filter by org_id
    public Guid? OrgId { get; init; }

    /// Since timestamp (inclusive)
    public DateTimeOffset? Since { get; init; }

    /// Until timestamp (inclusive)
    public DateTimeOffset? Until { get; init; }

    /// Filter by message type (envelope_type)
    public string? MessageType { get; init; }

    /// Filter by validation status (passed, failed)
    public string? ValidationStatus { get; init; }

    /// Page size (default: 100)
    public int Limit { get; init; } = 100;

    /// Offset for pagination (default: 0)
    public int Offset { get; init; } = 0;
}

/// <summary>
/// Filtered result row
/// </summary>
public record FilteredRow
{
    /// Interface ID
    public Guid InterfaceId { get; init; }

    /// Interface name
    public string InterfaceName { get; init; }

    /// Total messages in filtered set
    public long MessagesTotal { get; init; }

    /// Validation passed count
    public long MessagesPassed { get; init; }

    /// Validation failed count
    public long MessagesFailed { get; init; }

    /// Average processing time (ms)
    public double? AvgProcessingMs { get; init; }
}

/// <summary>
/// Filtered query result with pagination
/// </summary>
public record FilteredResult
{
    /// Result rows
    public required IReadOnlyList<FilteredRow> Rows { get; init; }

    /// Total count (without pagination)
    public required int TotalCount { get; init; }
}
