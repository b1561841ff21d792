/*
 * Immutable init-only records that carry data: a partial update for an interface, a stored message
 * with its validation counts, a filter and paging query over one interface's messages, and an
 * alert with its acknowledgement fields.
 */
using Npgsql;

namespace Belrorex.Loft.Data;

/// <summary>
/// Every property is nullable, so a request can carry any subset of fields.
/// </summary>
public record UpdateInterfaceRequest
{
    public string? Name { get; init; }
    public string? DirectoryPath { get; init; }
    public string? VendorProfile { get; init; }
    public string? Status { get; init; }
}

public record MessageRecord
{
    public Guid Id { get; init; }
    public Guid InterfaceId { get; init; }
    /// <summary>
    /// The required members must be set in each object initializer, or the code does not compile.
    /// </summary>
    public required string FilePath { get; init; }
    public string? MessageType { get; init; }
    public required string ValidationStatus { get; init; }
    public int ErrorCount { get; init; }
    public int WarningCount { get; init; }
    public int? ProcessingTimeMs { get; init; }
    public DateTime ReceivedAt { get; init; }
}

public record MessageQuery
{
    public Guid InterfaceId { get; init; }
    public string? MessageType { get; init; }
    public string? ValidationStatus { get; init; }
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    /// <summary>
    /// Limit defaults to 100 and Offset to 0 unless the initializer sets them.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int Offset { get; init; }
}

public record AlertRecord
{
    public Guid Id { get; init; }
    public Guid InterfaceId { get; init; }
    public Guid OrgId { get; init; }
    public required string Severity { get; init; }
    public required string AlertType { get; init; }
    public required string Summary { get; init; }
    public Dictionary<string, object>? Details { get; init; }
    public bool Acknowledged { get; init; }
    /// <summary>
    /// Nothing in this record ties these nullable fields to the Acknowledged flag.
    /// </summary>
    public Guid? AcknowledgedBy { get; init; }
    public DateTime? AcknowledgedAt { get; init; }
    public DateTime CreatedAt { get; init; }
}
