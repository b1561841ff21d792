using System.Globalization;

namespace Belrorex.Loft.AI;

/// <summary>
/// Finds recurring failures in a history of validation errors, without a model: errors are
/// clustered by location and rule, ordered by how often they occur; the trend compares the two
/// halves of the history's time span; a cluster of ten or more errors is a systemic issue.
/// </summary>
public sealed class PatternAnalyzer : IPatternAnalyzer
{
    /// <summary>Occurrences from which a cluster is reported as systemic.</summary>
    private const int SystemicThreshold = 10;

    /// <summary>Examples kept per cluster.</summary>
    private const int MaxExamples = 3;

    /// <inheritdoc />
    public PatternAnalysis Analyze(IReadOnlyList<TimestampedError> errorHistory)
    {
        var total = errorHistory.Count;
        if (total == 0)
            return new PatternAnalysis { FailureClusters = Array.Empty<FailureCluster>(), SampleSize = 0, Confidence = 0 };

        var clusters = errorHistory
            .GroupBy(e => (Field: e.Error.Location ?? string.Empty, ErrorType: e.Error.RuleId ?? string.Empty))
            .Select(g => new FailureCluster
            {
                Field = g.Key.Field,
                ErrorType = g.Key.ErrorType,
                Count = g.Count(),
                Percentage = (double)g.Count() / total * 100,
                FirstSeen = g.Min(e => e.Timestamp),
                LastSeen = g.Max(e => e.Timestamp),
                ExampleMessages = g.Select(e => e.Error.Message)
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Distinct(StringComparer.Ordinal)
                    .Take(MaxExamples)
                    .ToArray(),
            })
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.Field, StringComparer.Ordinal)
            .ThenBy(c => c.ErrorType, StringComparer.Ordinal)
            .ToArray();

        var systemic = clusters
            .Where(c => c.Count >= SystemicThreshold)
            .Select(c => string.Create(CultureInfo.InvariantCulture,
                $"{c.Field}: {c.ErrorType} recurs in {c.Count} of {total} failures ({c.Percentage:F0}%)"))
            .ToArray();

        // Confidence is the share of the history that falls into clusters seen more than once.
        var recurring = clusters.Where(c => c.Count > 1).Sum(c => c.Count);

        return new PatternAnalysis
        {
            FailureClusters = clusters,
            SystemicIssues = systemic,
            TrendDirection = Trend(errorHistory),
            SampleSize = total,
            Confidence = (double)recurring / total,
        };
    }

    /// <summary>
    /// "increasing" when the later half of the time span holds at least 1.5 times the errors of the
    /// earlier half, "resolving" when it holds at most half as many, otherwise "stable" (also when
    /// all errors share one instant).
    /// </summary>
    private static string Trend(IReadOnlyList<TimestampedError> errorHistory)
    {
        var first = errorHistory.Min(e => e.Timestamp);
        var last = errorHistory.Max(e => e.Timestamp);
        if (last <= first)
            return "stable";

        var middle = first + TimeSpan.FromTicks((last - first).Ticks / 2);
        var earlier = errorHistory.Count(e => e.Timestamp < middle);
        var later = errorHistory.Count - earlier;

        if (later >= earlier * 1.5 && later > earlier)
            return "increasing";
        if (later * 2 <= earlier)
            return "resolving";
        return "stable";
    }
}
