/*
 * Merges a list of per-installation aggregates into one versioned vendor profile and, when an
 * earlier profile is supplied, attaches a field-by-field diff against it. BuildProfile runs each
 * merge helper separately over the same input: field population rates are weighted by installation
 * count, validation failure rates are averaged plainly, and deviation counts are summed.
 * ComputeDiff is public and can also compare any two profiles directly. The only state shared
 * between calls is the review cutoff constant.
 */
using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Transforms aggregated per-installation telemetry profiles into
/// crowd-sourced vendor profiles.
/// </summary>
public class VendorProfileBuilder : IVendorProfileBuilder
{
    /// <summary>
    /// Used only as the lower "review" cutoff in MergeValidationAccuracy; ComputeDiff applies its
    /// own hard-coded 10-point limit instead.
    /// </summary>
    private const double SignificantChangeThreshold = 0.10;

    public CrowdSourcedVendorProfile BuildProfile(
        string vendorName,
        string vendorVersion,
        IReadOnlyList<AggregatedProfile> aggregatedData,
        CrowdSourcedVendorProfile? previousVersion = null)
    {
        // Installation identifiers are deduplicated, so one installation appearing in several
        // aggregates counts once. An empty input gives 0, which makes every confidence Low.
        var totalInstallations = aggregatedData.SelectMany(a => a.ContributingInstallations).Distinct().Count();

        var populationScores = MergeFieldPopulationRates(aggregatedData)
            .Select(kv => new FieldPopulationScore
            {
                FieldPath = kv.Key,
                PopulationRate = kv.Value,
                Confidence = DetermineConfidence(kv.Value, totalInstallations),
                SampleSize = totalInstallations
            })
            .OrderByDescending(f => f.PopulationRate)
            .ToList();

        var zSegments = aggregatedData.SelectMany(a => a.ZSegmentCatalog.Keys).Distinct().OrderBy(z => z).ToList();

        var validationAccuracy = MergeValidationAccuracy(aggregatedData);
        var deviations = MergeDeviationPatterns(aggregatedData, totalInstallations);

        // With no previous profile the version starts at 1; a previous v3 yields v4.
        var nextVersion = (previousVersion?.ProfileVersion ?? 0) + 1;

        // The diff needs a finished current profile, but an object cannot refer to itself inside
        // its own initializer, so an identically populated copy is built inline and passed to
        // ComputeDiff.
        var profile = new CrowdSourcedVendorProfile
        {
            Id = $"{vendorName}:{vendorVersion}:v{nextVersion}",
            VendorName = vendorName,
            VendorVersion = vendorVersion,
            ProfileVersion = nextVersion,
            CreatedAt = DateTime.UtcNow,
            InstallationCount = totalInstallations,
            FieldPopulationScores = populationScores,
            CommonZSegments = zSegments,
            KnownDeviations = deviations,
            ValidationAccuracyScores = validationAccuracy,
            DiffFromPrevious = previousVersion is null ? null : ComputeDiff(previousVersion, new CrowdSourcedVendorProfile
            {
                Id = $"{vendorName}:{vendorVersion}:v{nextVersion}",
                VendorName = vendorName,
                VendorVersion = vendorVersion,
                ProfileVersion = nextVersion,
                CreatedAt = DateTime.UtcNow,
                InstallationCount = totalInstallations,
                FieldPopulationScores = populationScores,
                CommonZSegments = zSegments,
                KnownDeviations = deviations,
                ValidationAccuracyScores = validationAccuracy
            })
        };

        return profile;
    }

    public ProfileDiff ComputeDiff(CrowdSourcedVendorProfile previous, CrowdSourcedVendorProfile current)
    {
        var changes = new List<ProfileChange>();

        // These key lookups require unique field paths. Scores produced by BuildProfile come from
        // dictionary keys, so they meet this.
        var previousRates = previous.FieldPopulationScores.ToDictionary(f => f.FieldPath, f => f.PopulationRate);
        var currentRates = current.FieldPopulationScores.ToDictionary(f => f.FieldPath, f => f.PopulationRate);

        foreach (var field in previousRates.Keys.Union(currentRates.Keys))
        {
            // A field missing on one side reads as 0, so a field that appears or disappears counts
            // as a shift from or to zero.
            var prev = previousRates.GetValueOrDefault(field);
            var curr = currentRates.GetValueOrDefault(field);
            // Rates are fractions, so the result is in percentage points. For example, 0.42 to
            // 0.55 gives 13, a significant_shift; 0.50 to 0.505 gives 0.5, which is dropped.
            var deltaPercent = (curr - prev) * 100.0;
            if (Math.Abs(deltaPercent) > 1)
            {
                changes.Add(new ProfileChange
                {
                    ChangeType = Math.Abs(deltaPercent) >= 10 ? "significant_shift" : "minor_shift",
                    FieldPath = field,
                    PreviousValue = prev,
                    CurrentValue = curr,
                    DeltaPercent = deltaPercent
                });
            }
        }

        // The diff is significant when any single field moved at least 10 points.
        return new ProfileDiff
        {
            PreviousVersion = previous.ProfileVersion,
            CurrentVersion = current.ProfileVersion,
            Changes = changes,
            IsSignificant = changes.Any(c => Math.Abs(c.DeltaPercent) >= 10)
        };
    }

    private static Dictionary<string, double> MergeFieldPopulationRates(
        IReadOnlyList<AggregatedProfile> profiles)
    {
        // Each field collects one (rate, installation count) pair per aggregate that reports it.
        var merged = new Dictionary<string, List<(double rate, int installations)>>();
        foreach (var profile in profiles)
        {
            foreach (var (field, rate) in profile.FieldPopulationRates)
            {
                if (!merged.TryGetValue(field, out var list))
                {
                    list = new List<(double, int)>();
                    merged[field] = list;
                }
                list.Add((rate, profile.InstallationCount));
            }
        }

        return merged.ToDictionary(
            kv => kv.Key,
            kv =>
            {
                // The result is an installation-weighted mean: (0.9, 10) and (0.5, 30) give (9 +
                // 15) / 40 = 0.6. A zero total weight gives 0 instead of dividing by zero.
                var totalWeight = kv.Value.Sum(e => e.installations);
                return totalWeight > 0
                    ? kv.Value.Sum(e => e.rate * e.installations) / totalWeight
                    : 0.0;
            });
    }

    private static List<ValidationRuleAccuracy> MergeValidationAccuracy(IReadOnlyList<AggregatedProfile> profiles)
    {
        var merged = new Dictionary<string, List<double>>();
        foreach (var profile in profiles)
        {
            foreach (var (ruleId, rate) in profile.ValidationFailureRates)
            {
                if (!merged.TryGetValue(ruleId, out var list))
                {
                    list = new List<double>();
                    merged[ruleId] = list;
                }
                list.Add(rate);
            }
        }

        return merged.Select(kv =>
        {
            // This is an unweighted mean. Each list holds at least one entry, because a list is
            // created only when a rate is added.
            var avg = kv.Value.Average();
            // Averages above 0.20 suggest an exemption and above 0.10 a review; for example, 0.15
            // yields "review".
            return new ValidationRuleAccuracy
            {
                RuleId = kv.Key,
                FalsePositiveRate = avg,
                Recommendation = avg > 0.20 ? "consider_vendor_exemption"
                    : avg > SignificantChangeThreshold ? "review" : "keep"
            };
        }).ToList();
    }

    private static List<NetworkDeviationPattern> MergeDeviationPatterns(
        IReadOnlyList<AggregatedProfile> profiles,
        int totalInstallations)
    {
        // Counts for the same deviation are summed across all aggregates.
        var merged = new Dictionary<string, int>();
        foreach (var profile in profiles)
        {
            foreach (var (deviation, count) in profile.DeviationFrequencies)
                merged[deviation] = merged.GetValueOrDefault(deviation) + count;
        }

        // The percentage is the summed count divided by distinct installations, for example 5 / 20
        // = 0.25. FirstObserved is stamped with the build time.
        return merged.Select(kv => new NetworkDeviationPattern
        {
            DeviationType = kv.Key,
            AffectedField = "various",
            OccurrenceCount = kv.Value,
            AffectedPercentage = totalInstallations > 0 ? (double)kv.Value / totalInstallations : 0,
            FirstObserved = DateTime.UtcNow
        }).ToList();
    }

    /// <summary>
    /// For example, 25 installations at rate 0.5 give Medium, and 8 installations give Low
    /// regardless of rate.
    /// </summary>
    private static ConfidenceLevel DetermineConfidence(double populationRate, int sampleSize)
    {
        // Confidence increases with sample size; categorical fields with extreme rates (0% or 100%) are higher confidence
        if (sampleSize >= 20 && (populationRate > 0.8 || populationRate < 0.2)) return ConfidenceLevel.High;
        if (sampleSize >= 10) return ConfidenceLevel.Medium;
        return ConfidenceLevel.Low;
    }
}
