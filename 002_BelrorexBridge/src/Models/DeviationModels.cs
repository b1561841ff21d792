using Belrorex.Loft.Intelligence;

namespace Belrorex.Bridge.Models;

/// <summary>
/// Read-model for a single deviation (drift fingerprint) in API responses.
/// </summary>
public record DeviationSummary
{
    /// <summary>Application-specific key. Not globally unique; pair it with
    /// InterfaceId when used as a map key.</summary>
    public required string FingerprintKey { get; init; }

    /// <summary>Discriminator for FingerprintKey. Two deviations with the same
    /// FingerprintKey but different InterfaceIds are distinct.</summary>
    public required string InterfaceId { get; init; }

    public required DeviationType Type { get; init; }
    public required DeviationSeverity Severity { get; init; }
    public required string FieldPath { get; init; }
    public required string Description { get; init; }
    public required FingerprintStatus Status { get; init; }
    public required int OccurrenceCount { get; init; }
    public required DateTime FirstSeenAt { get; init; }
    public required DateTime LastSeenAt { get; init; }
    /// <summary>
    /// Not required, so it is false when an initializer leaves it out.
    /// </summary>
    public bool HasRemediation { get; init; }
}

/// <summary>
/// Paginated list response for deviations.
/// </summary>
public record DeviationListResponse
{
    public required IReadOnlyList<DeviationSummary> Items { get; init; }
    /// <summary>
    /// Not required, so it is 0 when left unset. Items may hold only one page, so TotalCount can
    /// exceed Items.Count.
    /// </summary>
    public int TotalCount { get; init; }
}

/// <summary>
/// Detail response for a single deviation including patterns and remediation.
/// </summary>
public record DeviationDetailResponse
{
    /// <summary>
    /// The key and InterfaceId for this detail come from the nested summary, not from fields of
    /// their own.
    /// </summary>
    public required DeviationSummary Fingerprint { get; init; }
    public string? ExpectedPattern { get; init; }
    public string? ObservedPattern { get; init; }
    public RemediationSummary? Remediation { get; init; }
}

/// <summary>
/// Drift-detail response for a single deviation, with learned field shapes and an hourly trend.
/// </summary>
public record DeviationDriftDetailResponse
{
    public required string FingerprintKey { get; init; }
    public required string InterfaceId { get; init; }
    public required string FieldPath { get; init; }
    public string? ExpectedPattern { get; init; }
    public string? ObservedPattern { get; init; }
    /// <summary>
    /// The required modifier only forces initializers to assign a list. An empty list is still
    /// accepted.
    /// </summary>
    public required IReadOnlyList<FieldShapeProvenance> LearnedShapes { get; init; }
    public required IReadOnlyList<DriftTrendBucket> Trend { get; init; }
    /// <summary>
    /// Nothing here ties Trend.Count to this value. For example, a 24-hour window may list fewer
    /// buckets.
    /// </summary>
    public required int TrendWindowHours { get; init; }
}

public record FieldShapeProvenance
{
    public required string MessageType { get; init; }
    public required string Lane { get; init; }
    public required string Token { get; init; }
    public required int OccurrenceCount { get; init; }
    public required DateTime FirstSeen { get; init; }
    public required DateTime LastSeen { get; init; }
}

public record DriftTrendBucket
{
    /// <summary>
    /// The UTC rule is not enforced, since DateTime.Kind is not checked here.
    /// </summary>
    public required DateTime HourStartUtc { get; init; }
    public required int Count { get; init; }
}
