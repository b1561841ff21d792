namespace Belrorex.Loft.Intelligence.Products.Models;

/// <summary>
/// Accuracy profile for a specific validation rule, scoped to vendor.
/// Tracks how often rule fires correctly vs. generates false positives.
/// </summary>
public record ValidationAccuracyScore
{
    public required string RuleId { get; init; }
    public required string Vendor { get; init; }
    /// <summary>
    /// Accuracy and FalsePositiveRate are stored as given; this record enforces no range or
    /// relationship between them.
    /// </summary>
    public required double Accuracy { get; init; }
    public required double FalsePositiveRate { get; init; }
    public required int InstallationCount { get; init; }
    public required AccuracyRecommendation Recommendation { get; init; }
}
