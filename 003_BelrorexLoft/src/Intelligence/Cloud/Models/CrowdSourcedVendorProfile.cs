/*
 * Immutable records that describe a vendor profile: required identity, version and installation
 * count, plus lists of field population scores, Z-segment names, deviation patterns and validation
 * accuracy entries.
 */
namespace Belrorex.Loft.Intelligence.Cloud.Models;

public record CrowdSourcedVendorProfile
{
    public required string Id { get; init; }
    public required string VendorName { get; init; }
    public required string VendorVersion { get; init; }
    public required int ProfileVersion { get; init; }
    public required DateTime CreatedAt { get; init; }
    public required int InstallationCount { get; init; }
    /// <summary>
    /// Lists default to empty, so only DiffFromPrevious can be null when left out.
    /// </summary>
    public IReadOnlyList<FieldPopulationScore> FieldPopulationScores { get; init; } = [];
    public IReadOnlyList<string> CommonZSegments { get; init; } = [];
    public IReadOnlyList<NetworkDeviationPattern> KnownDeviations { get; init; } = [];
    public IReadOnlyList<ValidationRuleAccuracy> ValidationAccuracyScores { get; init; } = [];
    public ProfileDiff? DiffFromPrevious { get; init; }
}

public record FieldPopulationScore
{
    public required string FieldPath { get; init; }
    public required double PopulationRate { get; init; }
    public required ConfidenceLevel Confidence { get; init; }
    public required int SampleSize { get; init; }
}

/// <summary>
/// OccurrenceCount and AffectedPercentage are both stored as given; neither is computed from the
/// other.
/// </summary>
public record NetworkDeviationPattern
{
    public required string DeviationType { get; init; }
    public required string AffectedField { get; init; }
    public required int OccurrenceCount { get; init; }
    public required double AffectedPercentage { get; init; }
    public required DateTime FirstObserved { get; init; }
}
