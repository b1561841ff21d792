/*
 * Immutable records hold an aggregated profile for one vendor and version, plus deviation patterns
 * seen across installations; they carry data only.
 */
using System;
using System.Collections.Generic;

namespace Belrorex.Loft.Intelligence.Products.Models;

/// <summary>
/// Every member is required, so initializers must set each one; init-only setters block
/// reassignment, but the lists and dictionaries stay mutable, and record equality compares them by
/// reference.
/// </summary>
public record CrowdSourcedVendorProfile
{
    public required string Vendor { get; init; }
    public required string Version { get; init; }
    public required int ProfileVersion { get; init; }
    public required int InstallationCount { get; init; }
    public required DateTime CreatedAt { get; init; }
    public required Dictionary<string, double> FieldPopulationScores { get; init; }
    public required List<string> ZSegmentCatalog { get; init; }
    public required List<NetworkDeviationPattern> KnownDeviationPatterns { get; init; }
    public required Dictionary<string, ValidationFailureStats> ValidationFailureData { get; init; }
    public required List<ValidationAccuracyScore> ValidationAccuracyScores { get; init; }
}

public record NetworkDeviationPattern
{
    public required string FingerprintHash { get; init; }
    public required string Vendor { get; init; }
    public required DeviationType DeviationType { get; init; }
    public required string AffectedField { get; init; }
    public required string Description { get; init; }
    public required double NetworkPercentage { get; init; }
    public required DateTime FirstObserved { get; init; }
    /// <summary>
    /// This is the only optional member and stays null when no healing rule is supplied.
    /// </summary>
    public string? RecommendedHealingRule { get; init; }
}
