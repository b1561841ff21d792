/*
 * Immutable record describing one healing proposal awaiting review; the four required strings must
 * be set at creation, while both previews may stay null.
 */
namespace Belrorex.Loft.Healing.Models;

/// <summary>
/// Represents a healing proposal awaiting human review.
/// </summary>
public record ReviewQueueEntryDto
{
    public required string RuleId { get; init; }

    public required string Severity { get; init; }

    public required string InterfaceId { get; init; }

    public required string DeviationDescription { get; init; }

    public string? BeforePreview { get; init; }

    public string? AfterPreview { get; init; }

    /// <summary>
    /// Set to the UTC clock at construction unless an initializer supplies a value.
    /// </summary>
    public DateTime ProposedAt { get; init; } = DateTime.UtcNow;
}
