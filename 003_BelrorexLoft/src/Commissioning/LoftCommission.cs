using System.Text.Json;
using System.Text.Json.Serialization;
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning;

/// <summary>Who is accountable for the ongoing conformity of a commissioned artifact.</summary>
public sealed record LoftCommissionOwnership
{
    /// <summary>The accountable owner.</summary>
    public required string Owner { get; init; }

    /// <summary>How the owner is reached.</summary>
    public required string Contact { get; init; }

    /// <summary>The fallback contact, when the owner is unreachable.</summary>
    public string? EscalationContact { get; init; }

    /// <summary>When ownership was assigned.</summary>
    public required DateTimeOffset AssignedAtUtc { get; init; }
}

/// <summary>
/// How a protected endpoint is authenticated. Only the reference is persisted — the secret
/// itself lives in <see cref="ISecureSecretStore"/>, resolved under the service account's identity.
/// </summary>
public sealed record LoftCredentialBinding
{
    /// <summary>The declared authentication scheme. Never <c>None</c> — a binding with no credential is not a binding.</summary>
    public required CommissionedCredentialScheme Scheme { get; init; }

    /// <summary>The opaque key the secret is stored under.</summary>
    public required string SecureStoreKey { get; init; }

    /// <summary>A human label for the key (not the value).</summary>
    public string? Label { get; init; }

    /// <summary>When the binding was created.</summary>
    public required DateTimeOffset BoundAtUtc { get; init; }
}

/// <summary>
/// Re-check cadence and budget for a commission.
/// </summary>
public sealed record LoftCommissionScheduleState
{
    /// <summary>Creates a schedule with no recent checks.</summary>
    public LoftCommissionScheduleState() => RecentCheckStartsUtc = Array.Empty<DateTimeOffset>();

    /// <summary>When the last check started.</summary>
    public DateTimeOffset? LastCheckStartedAtUtc { get; init; }

    /// <summary>Starts of recent checks, for the rate limit.</summary>
    public IReadOnlyList<DateTimeOffset> RecentCheckStartsUtc { get; init; }
}

/// <summary>
/// A commissioned Rosetta artifact together with its operational state — the unit the Loft
/// watches, re-checks, alerts about, and reports on.
///
/// <para>
/// Wraps <see cref="CommissionedAssertionSet"/>: the artifact declares conformance and
/// reachability contracts; the commission records who owns it, how its checks are authenticated,
/// the operating state, and the re-check schedule. Nothing operational is recorded inside the
/// artifact.
/// </para>
/// </summary>
public sealed record LoftCommission
{
    /// <summary>The on-disk schema version this build reads and writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Schema version. <see cref="CurrentSchemaVersion"/> is the only one written.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Local commission identifier (not the artifact id — re-commissioning the same artifact is allowed).</summary>
    public required string CommissionId { get; init; }

    /// <summary>When the artifact was commissioned.</summary>
    public required DateTimeOffset ImportedAtUtc { get; init; }

    /// <summary>The commissioned artifact.</summary>
    public required CommissionedAssertionSet Artifact { get; init; }

    /// <summary>Who owns it.</summary>
    public required LoftCommissionOwnership Ownership { get; init; }

    /// <summary>How its checks are authenticated; null when the endpoint is anonymous.</summary>
    public LoftCredentialBinding? Credential { get; init; }

    /// <summary>The operating state.</summary>
    public required LoftCommissionState State { get; init; }

    /// <summary>When the operating state last changed.</summary>
    public required DateTimeOffset StateChangedAtUtc { get; init; }

    /// <summary>Why it changed — an expiry reason, a lab banner.</summary>
    public string? StateReason { get; init; }

    /// <summary>Re-check cadence and budget.</summary>
    public LoftCommissionScheduleState Schedule { get; init; } = new();

    /// <summary>Others this endpoint depends on, for the re-check queue.</summary>
    public IReadOnlyList<Reachability.LoftDependency> Dependencies { get; init; }
        = Array.Empty<Reachability.LoftDependency>();

    /// <summary>Serialises this commission.</summary>
    public string ToJson() => LoftCommissionJson.Serialize(this);

    /// <summary>Deserialises a commission.</summary>
    public static LoftCommission FromJson(string json) => LoftCommissionJson.Deserialize<LoftCommission>(json);
}
