namespace Belrorex.Loft.Healing.Models;

/// <summary>
/// Represents a single audit trail entry for a healing action.
/// </summary>
public record HealingAuditRecordDto
{
    public required string Id { get; init; }

    public required string RuleId { get; init; }

    public required string Action { get; init; }

    public required string Actor { get; init; }

    /// <summary>
    /// Defaults to UTC creation time of this record, not of the action, unless set explicitly.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    public string? Details { get; init; }
}
