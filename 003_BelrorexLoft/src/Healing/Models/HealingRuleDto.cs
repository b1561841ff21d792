/*
 * Immutable records carry a healing rule between layers, with its JSON definition, approval or
 * rejection details and healed-message count, plus optional rule filters.
 */
namespace Belrorex.Loft.Healing.Models;

/// <summary>
/// DTO for converting healing rules between service and storage layers
/// </summary>
public record HealingRuleDto
{
    public required string Id { get; init; }
    public required string InterfaceId { get; init; }
    public required string RuleType { get; init; }
    public HealingRuleState State { get; init; }
    public required string DefinitionJson { get; init; }
    public string? Description { get; init; }
    public string? Severity { get; init; }
    /// <summary>
    /// Takes the current UTC time when the record is built, unless the initializer supplies a
    /// value.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public string? ApprovedBy { get; init; }
    public DateTime? ApprovedAt { get; init; }
    public string? RejectedBy { get; init; }
    public string? RejectionReason { get; init; }
    public DateTime? RejectedAt { get; init; }
    public int MessagesHealed { get; init; }
}

/// <summary>
/// Query parameters for filtering healing rules
/// </summary>
public record HealingRuleQuery
{
    public string? InterfaceId { get; init; }
    /// <summary>
    /// Nullable, unlike the DTO's State, so a query can leave the state unspecified.
    /// </summary>
    public HealingRuleState? State { get; init; }
    public string? RuleType { get; init; }
}
