using System.Text.Json;

namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// A commissioned-assertion-set artifact: the assertions an endpoint was proven to hold, the
/// endpoint, the packages the grading ran under, the evidence it cites, the monitoring schedule
/// it asks for and the signature that makes it trustworthy.
/// </summary>
public sealed record CommissionedAssertionSet
{
    /// <summary>The artifact schema version.</summary>
    public required int SchemaVersion { get; init; }

    /// <summary>The set's identifier.</summary>
    public required string SetId { get; init; }

    /// <summary>When the set was issued.</summary>
    public required DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>When the set stops being valid; null when it never expires.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>The endpoint the assertions were proven against.</summary>
    public required CommissionedEndpointReference Endpoint { get; init; }

    /// <summary>The monitoring cadence and budget.</summary>
    public required CommissionedMonitoringSchedule Schedule { get; init; }

    /// <summary>Each policy's applicability decision.</summary>
    public IReadOnlyList<CommissionedApplicability> Applicability { get; init; } = Array.Empty<CommissionedApplicability>();

    /// <summary>The commissioned assertions.</summary>
    public IReadOnlyList<CommissionedAssertion> Assertions { get; init; } = Array.Empty<CommissionedAssertion>();

    /// <summary>The packages the assertions were graded under.</summary>
    public IReadOnlyList<ArtifactLock> PackageLocks { get; init; } = Array.Empty<ArtifactLock>();

    /// <summary>The artifact context whose installed packages the locks refer to.</summary>
    public string? ArtifactContextRef { get; init; }

    /// <summary>The evidence envelope the grading came from.</summary>
    public required CommissionedEvidenceAnchor EvidenceAnchor { get; init; }

    /// <summary>The signature over every other field; null when unsigned.</summary>
    public CommissionedArtifactSignature? Signature { get; init; }

    /// <summary>Serialises the set with <see cref="ReadinessContractJson.Options"/>.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, ReadinessContractJson.Options);

    /// <summary>Reads a set written with <see cref="ReadinessContractJson.Options"/>.</summary>
    /// <exception cref="JsonException">The text is not a readable set.</exception>
    /// <exception cref="ArgumentException">The text is the JSON literal null.</exception>
    public static CommissionedAssertionSet FromJson(string json) =>
        JsonSerializer.Deserialize<CommissionedAssertionSet>(json, ReadinessContractJson.Options)
        ?? throw new ArgumentException("JSON did not deserialize to CommissionedAssertionSet.", nameof(json));
}
