using System;

namespace Belrorex.Loft.Healing.Models;

/// <summary>
/// Represents the application of a healing rule to a message.
/// This is the audit trail that records WHEN and HOW a rule was applied,
/// along with hashes for integrity verification.
/// </summary>
public record RuleApplication
{
    /// <summary>
    /// Unique identifier for this application record.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// ID of the rule that was applied
    /// </summary>
    public required string RuleId { get; init; }

    /// <summary>
    /// ID of the message that was transformed
    /// </summary>
    public required string MessageId { get; init; }

    /// <summary>
    /// Hash of the original message before transformation
    /// </summary>
    public required string OriginalHash { get; init; }

    /// <summary>
    /// Hash of the message after transformation
    /// </summary>
    public required string TransformedHash { get; init; }

    /// <summary>
    /// When this rule was applied
    /// </summary>
    public required DateTime AppliedAt { get; init; }

    /// <summary>
    /// Whether validation passed after applying the rule
    /// </summary>
    public required bool ValidationPassed { get; init; }
}
