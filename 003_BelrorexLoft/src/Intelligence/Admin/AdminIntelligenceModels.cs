/*
 * Immutable records for admin views of the intelligence pipeline: how each telemetry batch fared,
 * the pipeline's status, and crowd-sourced vendor/version profiles with their field scores and
 * deviation patterns. They carry no behaviour; every property is init-only, so a value cannot
 * change after construction. The required modifier makes callers set most properties in the object
 * initializer. The detail record repeats the summary's fields and adds three lists that are
 * optional.
 */
namespace Belrorex.Loft.Intelligence.Admin;

/// <summary>
/// Record of a telemetry batch for deletion transparency (payload-free).
/// </summary>
public record TelemetryBatchQualityRecord
{
    public required string BatchId { get; init; }
    public required string InstallationId { get; init; }
    public required bool IsComplete { get; init; }
    public required bool PassedValidation { get; init; }
    public required bool PhiDetected { get; init; }
    public required DateTime ReceivedAt { get; init; }
}

/// <summary>
/// Pipeline status for admin visibility.
/// </summary>
public record IntelligencePipelineStatus
{
    public required bool Enabled { get; init; }
    /// <summary>
    /// Because the property is required, an initializer must assign it anyway, so the "off" default
    /// is not seen through ordinary construction; the same holds for the defaults below.
    /// </summary>
    public required string ConsentLevel { get; init; } = "off";
    /// <summary>
    /// Required but nullable, so the caller must assign it explicitly, and null is an accepted
    /// value.
    /// </summary>
    public required DateTime? LastTransmission { get; init; }
    public required int OutboxDepth { get; init; }
    public required string InstallationId { get; init; } = string.Empty;
    public required string LoftVersion { get; init; } = string.Empty;
}

/// <summary>
/// Crowd-sourced profile summary for intelligence domain.
/// </summary>
public record CrowdSourcedProfileSummary
{
    public required string Vendor { get; init; }
    public required string Version { get; init; }
    public required int InstallationCount { get; init; }
    public required DateTime LastUpdated { get; init; }
    public required int ProfileVersion { get; init; }
}

/// <summary>
/// Detailed crowd-sourced profile for admin inspection.
/// </summary>
public record CrowdSourcedProfileDetail
{
    public required string Vendor { get; init; }
    public required string Version { get; init; }
    public required int InstallationCount { get; init; }
    public required int ProfileVersion { get; init; }
    public required DateTime LastUpdated { get; init; }
    /// <summary>
    /// These lists are not required and default to empty collections, so consumers can enumerate
    /// them without null checks when an initializer leaves them out.
    /// </summary>
    public IReadOnlyList<FieldPopulationScore> FieldScores { get; init; } = [];
    public IReadOnlyList<string> ZSegments { get; init; } = [];
    public IReadOnlyList<DeviationPatternSummary> KnownDeviations { get; init; } = [];
}

/// <summary>
/// Field population score with confidence.
/// </summary>
public record FieldPopulationScore
{
    public required string FieldPath { get; init; }
    public required double PopulationRate { get; init; }
    public required string Confidence { get; init; } = "low";
}

/// <summary>
/// Deviation pattern summary for transparency.
/// </summary>
public record DeviationPatternSummary
{
    public required string FingerprintKey { get; init; }
    public required string DeviationType { get; init; }
    public required string FieldPath { get; init; }
    public required double NetworkPercentage { get; init; }
    public required DateTime FirstSeen { get; init; }
}
