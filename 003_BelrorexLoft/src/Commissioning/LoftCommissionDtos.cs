using System.Text.Json;
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning;

/// <summary>
/// Operator-supplied governance for a propose/import round trip. Carried as a sidecar
/// beside the opaque bundle, so the signed bytes stay untouched.
/// </summary>
public sealed record LoftCommissionImportRequest
{
    /// <summary>
    /// Owner and Contact must be set at construction. The other governance fields may stay null.
    /// </summary>
    public required string Owner { get; init; }
    public required string Contact { get; init; }
    public string? EscalationContact { get; init; }
    public string? CredentialSecureStoreKey { get; init; }
    public string? CredentialLabel { get; init; }

    public string? TrustedKeyId { get; init; }
    public string? TrustedPublicKeyBase64 { get; init; }

    /// <summary>
    /// The pack this instance has currently installed.
    /// </summary>
    public IReadOnlyList<ArtifactLock> InstalledPackageLocks { get; init; }
}

/// <summary>
/// A point the commissioning could not confirm, recorded as a limit rather than silently
/// losing it from the baseline.
/// </summary>
public sealed record LoftCoverageLimit(string Code, string Detail, string? AssertionId = null);

/// <summary>
/// What an instance committed to monitoring, and what it set out of scope.
/// </summary>
public sealed record LoftCommissionInventory
{
    public required string CommissionId { get; init; }
    public required IReadOnlyList<CommissionedAssertion> Monitored { get; init; }
    public required IReadOnlyList<LoftCoverageLimit> Limits { get; init; }

    public required int CommissionedAssertionCount { get; init; }
    public required int InScopePolicyCount { get; init; }
    public required int OutOfScopePolicyCount { get; init; }
    public required CommissionedMonitoringSchedule Schedule { get; init; }

    /// <summary>
    /// True when no assertion is monitored. A commissioning that binds to nothing is still
    /// recorded, but it must not be mistaken for coverage.
    /// </summary>
    public bool IsFullyLimited => Monitored.Count == 0;
}

public static class LoftCommissionJson
{
    /// <summary>
    /// Uses the readiness contract options, so any change to those options alters this format too.
    /// Both ends of a round trip should go through this helper.
    /// </summary>
    public static string Serialize<T>(T value) =>
        JsonSerializer.Serialize(value, ReadinessContractJson.Options);

    /// <summary>
    /// A JSON literal null deserializes to null and is rejected here with ArgumentException naming
    /// json, so callers never receive null. Malformed JSON still surfaces as the serializer's own
    /// JsonException.
    /// </summary>
    public static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, ReadinessContractJson.Options)
        ?? throw new ArgumentException($"JSON did not deserialize to {typeof(T).Name}.", nameof(json));
}
