/*
 * Scores validation rules per vendor from installation failure counts, estimating how often each
 * rule fires falsely and recommending whether to keep, adjust or disable it. ComputeAccuracyAsync
 * returns the scores for one profile and appends them to an in-memory list. GetScoresAsync filters
 * that list by vendor and rule id.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Computes validation rule accuracy metrics per vendor-interface combination.
/// Tracks false positive rates, suppresses rules with high FP rates,
/// and provides accuracy scores for health reports.
/// </summary>
public class ValidationAccuracyScorer : IValidationAccuracyScorer
{
    /// <summary>
    /// A false positive rate above 0.2 gets AdjustForVendor, and one above the 0.5 of the next
    /// constant gets DisableForVendor.
    /// </summary>
    private const double FalsePositiveThreshold = 0.2;
    private const double VendorConventionThreshold = 0.5;

    private readonly ILogger<ValidationAccuracyScorer> _logger;
    /// <summary>
    /// Accumulates every score from every compute call; computing the same profile twice adds a
    /// second entry for each rule.
    /// </summary>
    private readonly List<ValidationAccuracyScore> _computedScores = new();

    public ValidationAccuracyScorer(ILogger<ValidationAccuracyScorer> logger)
    {
        _logger = logger;
    }

    public Task<IReadOnlyList<ValidationAccuracyScore>> ComputeAccuracyAsync(
        CrowdSourcedVendorProfile profile,
        CancellationToken ct = default)
    {
        var scores = new List<ValidationAccuracyScore>();

        foreach (var (ruleId, failureStats) in profile.ValidationFailureData)
        {
            // Rules with no installations are skipped, which also keeps the failure-rate division
            // below from dividing by zero.
            if (failureStats.TotalInstallations == 0) continue;

            // Detect vendor convention: >50% of installations affected
            var failureRate = (double)failureStats.FailingInstallations / failureStats.TotalInstallations;
            // Outside a vendor convention, healed failures are discounted: total 10, failing 4,
            // healed 2 gives failureRate 0.4 and 0.4 × (1 − 2/4) = 0.2. Math.Max keeps the divisor
            // at 1 when nothing fails.
            var isVendorConvention = failureRate > VendorConventionThreshold;

            // Compute false positive rate as ratio of healing vs. failing
            var falsePositiveRate = isVendorConvention
                ? failureRate
                : failureRate * (1.0 - (double)failureStats.HealedCount / Math.Max(1, failureStats.FailingInstallations));

            // Tracing on, a rate of 0.2 gives accuracy 0.8 and Keep, since both thresholds are
            // strict comparisons.
            var accuracy = 1.0 - falsePositiveRate;
            // Any vendor convention rate is over 0.5, so it always gets DisableForVendor.
            var recommendation = falsePositiveRate > VendorConventionThreshold
                ? AccuracyRecommendation.DisableForVendor
                : falsePositiveRate > FalsePositiveThreshold
                    ? AccuracyRecommendation.AdjustForVendor
                    : AccuracyRecommendation.Keep;

            // Stored values are rounded to four decimals, while the log message below uses the
            // unrounded rate.
            var score = new ValidationAccuracyScore
            {
                RuleId = ruleId,
                Vendor = profile.Vendor,
                Accuracy = Math.Round(accuracy, 4),
                FalsePositiveRate = Math.Round(falsePositiveRate, 4),
                InstallationCount = failureStats.TotalInstallations,
                Recommendation = recommendation
            };
            scores.Add(score);

            // Only rules recommended for adjustment or disabling are logged.
            if (recommendation != AccuracyRecommendation.Keep)
            {
                _logger.LogInformation(
                    "Validation accuracy: {Rule} for {Vendor} FP rate={FpRate:P1}, recommendation={Rec}",
                    ruleId, profile.Vendor, falsePositiveRate, recommendation);
            }
        }

        _computedScores.AddRange(scores);
        return Task.FromResult<IReadOnlyList<ValidationAccuracyScore>>(scores);
    }

    public Task<IReadOnlyList<ValidationAccuracyScore>> GetScoresAsync(
        string? vendor = null,
        string? ruleId = null,
        CancellationToken ct = default)
    {
        IEnumerable<ValidationAccuracyScore> scores = _computedScores;

        if (vendor != null)
            scores = scores.Where(s => s.Vendor.Equals(vendor, StringComparison.OrdinalIgnoreCase));
        if (ruleId != null)
            scores = scores.Where(s => s.RuleId.Equals(ruleId, StringComparison.OrdinalIgnoreCase));

        return Task.FromResult<IReadOnlyList<ValidationAccuracyScore>>(scores.ToList());
    }
}
