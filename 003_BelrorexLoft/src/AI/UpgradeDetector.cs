using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.AI;

/// <summary>
/// Detects vendor system upgrades by analyzing statistical shifts in error distributions.
/// Uses a sliding window comparison approach without requiring AI calls.
/// </summary>
public class UpgradeDetector : IUpgradeDetector
{
    /// <summary>
    /// Minimum number of errors required to perform detection.
    /// </summary>
    private const int MinimumErrorCount = 4;

    /// <summary>
    /// Returns null when there are fewer than four errors, no hour boundaries, or the best change
    /// score is below the threshold.
    /// </summary>
    public UpgradeDetectionResult? Detect(
        IReadOnlyList<TimestampedError> errorHistory,
        UpgradeDetectionConfig? config = null)
    {
        if (errorHistory.Count < MinimumErrorCount)
        {
            return null;
        }

        config ??= new UpgradeDetectionConfig();
        var threshold = config.ChangeThreshold;

        // Sorting is needed because the first and last entries set the span of boundaries.
        var sorted = errorHistory.OrderBy(e => e.Timestamp).ToList();
        var hourBoundaries = FindHourBoundaries(sorted);

        if (hourBoundaries.Count == 0)
        {
            return null;
        }

        // Compare before/after distributions at each boundary, find max change
        var maxChangeScore = 0.0;
        // bestSplit stays MinValue only when no split qualifies, and then a score of zero ends in
        // null unless the threshold is zero or below.
        var bestSplit = DateTime.MinValue;
        var bestBefore = new Dictionary<string, double>();
        var bestAfter = new Dictionary<string, double>();
        var bestBeforeErrors = new List<TimestampedError>();
        var bestAfterErrors = new List<TimestampedError>();

        foreach (var splitTime in hourBoundaries)
        {
            var before = sorted.Where(e => e.Timestamp < splitTime).ToList();
            var after = sorted.Where(e => e.Timestamp >= splitTime).ToList();

            // Each side needs at least two errors so a single error cannot form a distribution.
            if (before.Count < 2 || after.Count < 2)
            {
                continue;
            }

            var beforeDist = CalculateFieldDistribution(before);
            var afterDist = CalculateFieldDistribution(after);
            var changeScore = CalculateChangeScore(beforeDist, afterDist);

            // The strict comparison keeps the earliest boundary when scores tie.
            if (changeScore > maxChangeScore)
            {
                maxChangeScore = changeScore;
                bestSplit = splitTime;
                bestBefore = beforeDist;
                bestAfter = afterDist;
                bestBeforeErrors = before;
                bestAfterErrors = after;
            }
        }

        if (maxChangeScore < threshold)
        {
            return null;
        }

        // The score is already at most 1.0; Min guards the later addition.
        var confidence = Math.Min(1.0, maxChangeScore);

        // Boost confidence if split falls within a maintenance window
        var isInMaintenance = config.MaintenanceWindows.Count > 0
            && IsInMaintenanceWindow(bestSplit, config.MaintenanceWindows);
        if (isInMaintenance)
        {
            // Example: a score of 0.9 inside a window becomes 1.0, not 1.1.
            confidence = Math.Min(1.0, confidence + 0.2);
        }

        var affectedFields = IdentifyAffectedFields(bestBefore, bestAfter);
        var beforePatterns = BuildFieldCounts(bestBeforeErrors);
        var afterPatterns = BuildFieldCounts(bestAfterErrors);

        var affectedFieldsStr = string.Join(", ", affectedFields);

        return new UpgradeDetectionResult
        {
            DetectedAt = bestSplit,
            AffectedFields = affectedFields,
            PreviousPattern = beforePatterns,
            NewPattern = afterPatterns,
            Confidence = confidence,
            SuggestedAction = $"Review vendor upgrade at {bestSplit:yyyy-MM-dd HH:mm}. Error pattern changed in: {affectedFieldsStr}",
        };
    }

    /// <summary>
    /// Finds hour boundaries within the error history span to use as split candidates.
    /// </summary>
    private static List<DateTime> FindHourBoundaries(List<TimestampedError> sorted)
    {
        var earliest = sorted[0].Timestamp;
        var latest = sorted[^1].Timestamp;

        // Candidates start at the next whole hour after the earliest error and run up to the
        // latest, inclusive; a span inside one hour gives none.
        var firstHour = new DateTime(earliest.Year, earliest.Month, earliest.Day, earliest.Hour, 0, 0, earliest.Kind).AddHours(1);
        var boundaries = new List<DateTime>();

        for (var dt = firstHour; dt <= latest; dt = dt.AddHours(1))
        {
            boundaries.Add(dt);
        }

        return boundaries;
    }

    /// <summary>
    /// Calculates the normalized error distribution by field for a set of errors.
    /// </summary>
    private static Dictionary<string, double> CalculateFieldDistribution(List<TimestampedError> errors)
    {
        // Fractions per location sum to 1.0; for example 3 of 4 errors at PID.8 give 0.75.
        var total = errors.Count;
        return errors
            .GroupBy(e => e.Error.Location)
            .ToDictionary(g => g.Key, g => (double)g.Count() / total);
    }

    /// <summary>
    /// Calculates half the sum of absolute differences between two distributions.
    /// Range: 0.0 (identical) to 1.0 (completely different).
    /// </summary>
    private static double CalculateChangeScore(
        Dictionary<string, double> before,
        Dictionary<string, double> after)
    {
        // Fields present on only one side count with a frequency of 0 on the other side.
        var allFields = new HashSet<string>(before.Keys);
        allFields.UnionWith(after.Keys);

        var score = 0.0;
        foreach (var field in allFields)
        {
            before.TryGetValue(field, out var beforeValue);
            after.TryGetValue(field, out var afterValue);
            score += Math.Abs(afterValue - beforeValue);
        }

        // Normalize to 0.0-1.0 range (max possible is 2.0)
        return score / 2.0;
    }

    /// <summary>
    /// Checks whether a timestamp falls within any maintenance window.
    /// </summary>
    private static bool IsInMaintenanceWindow(DateTime timestamp, IReadOnlyList<MaintenanceWindow> windows)
    {
        foreach (var window in windows)
        {
            // Hours are compared against StartHour, inclusive, up to EndHour, exclusive, on the
            // same weekday; windows that cross midnight never match.
            if (timestamp.DayOfWeek == window.DayOfWeek &&
                timestamp.Hour >= window.StartHour &&
                timestamp.Hour < window.EndHour)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Identifies fields whose error frequency rose notably between periods.
    /// </summary>
    private static IReadOnlyList<string> IdentifyAffectedFields(
        Dictionary<string, double> beforeDist,
        Dictionary<string, double> afterDist)
    {
        var affected = new List<string>();
        foreach (var (field, afterFreq) in afterDist)
        {
            beforeDist.TryGetValue(field, out var beforeFreq);

            // A field is "affected" if it is new or its frequency increased significantly
            if (beforeFreq == 0 || (afterFreq - beforeFreq) > 0.1)
            {
                affected.Add(field);
            }
        }

        // Ordinal sort keeps the output order stable across cultures.
        affected.Sort(StringComparer.Ordinal);
        return affected;
    }

    /// <summary>
    /// Builds a map of field to error count from a list of timestamped errors.
    /// </summary>
    private static IReadOnlyDictionary<string, int> BuildFieldCounts(List<TimestampedError> errors)
    {
        return errors
            .GroupBy(e => e.Error.Location)
            .ToDictionary(g => g.Key, g => g.Count());
    }
}
