namespace Belrorex.Loft.Healing.Models;

/// <summary>
/// Represents a healing rule — a transformation rule tied to a deviation fingerprint
/// of an interface, with its lifecycle state and approval details.
/// </summary>
public record HealingRule
{
    public required string Id { get; init; }

    public required string InterfaceId { get; init; }

    public required string DeviationFingerprintKey { get; init; }

    public required string RuleType { get; init; }

    public required string RuleDefinitionJson { get; init; }

    /// <summary>
    /// Settable, unlike most members, so lifecycle changes happen in place; record equality and
    /// hash code include it, so changing it alters both.
    /// </summary>
    public required HealingRuleState State { get; set; }

    public required int Priority { get; init; }

    public string? Description { get; init; }

    public required DateTime CreatedAt { get; init; }

    public DateTime? ApprovedAt { get; set; }

    public DateTime? ExpiresAt { get; init; }

    public string? ApprovedBy { get; set; }

    /// <summary>
    /// Both counters start at zero; nothing here keeps passes within the total.
    /// </summary>
    public int MonitoringCount { get; set; }

    public int MonitoringPassCount { get; set; }

    public DateTime? RetiredAt { get; set; }
}
