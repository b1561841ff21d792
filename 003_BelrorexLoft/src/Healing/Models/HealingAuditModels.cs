/*
 * Immutable records describe one audit entry for a healing action and the optional filters and
 * paging values used to look such entries up.
 */
namespace Belrorex.Loft.Healing.Models;

/// <summary>
/// Audit record for healing operations
/// </summary>
public record HealingAuditRecord
{
    public required string Id { get; init; }
    public required string RuleId { get; init; }
    public required string InterfaceId { get; init; }
    public required string Action { get; init; }
    public string? Actor { get; init; }
    public DateTime Timestamp { get; init; }
    public string? DetailsJson { get; init; }
    public string? Reason { get; init; }
}

/// <summary>
/// Query parameters for audit records
/// </summary>
public record HealingAuditQuery
{
    public string? RuleId { get; init; }
    public string? InterfaceId { get; init; }
    public string? Action { get; init; }
    public string? Actor { get; init; }
    public DateTime? FromTime { get; init; }
    public DateTime? ToTime { get; init; }
    /// <summary>
    /// A caller that sets neither paging value gets the first page of up to 100 records, starting
    /// at offset 0.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int Offset { get; init; } = 0;
}
