namespace Belrorex.Loft.Intelligence.Cloud.Models;

/// <summary>
/// Accuracy metrics for a specific validation rule.
/// </summary>
public record ValidationRuleAccuracy
{
    /// <summary>
    /// The rule identifier.
    /// </summary>
    public required string RuleId { get; init; }

    /// <summary>
    /// False positive rate (0-1).
    /// </summary>
    public required double FalsePositiveRate { get; init; }

    /// <summary>
    /// Recommendation based on the false positive rate.
    /// </summary>
    public required string Recommendation { get; init; }
}
