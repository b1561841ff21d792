/*
 * Immutable per-rule, per-vendor score pairing accuracy with false-positive rate.
 */
namespace Belrorex.Loft.Intelligence.Admin;

public record ValidationAccuracyScore
{
    public string RuleId { get; init; } = string.Empty;
    public string Vendor { get; init; } = string.Empty;
    public double Accuracy { get; init; }
    public double FalsePositiveRate { get; init; }
    /// <summary>
    /// Defaults to "keep" when unset.
    /// </summary>
    public string Recommendation { get; init; } = "keep";
}
