using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Read-only expiry facts about the local credential for one scheme — used
/// by drift detection to report an approaching expiry as a possible future
/// break rather than waiting for the org's next request to fail outright.
/// </summary>
public sealed record CredentialExpiryObservation
{
    /// <summary>
    /// Decides which expiry can be set: ExpiresAtUtc applies only to mutual-tls,
    /// ClientKeyExpiresAtUtc only to signed-request. Both are null when the credential is absent.
    /// </summary>
    public required CommissionedCredentialScheme Scheme { get; init; }

    /// <summary>False when the scheme has no stored credential in the falcon's secure store at all.</summary>
    public required bool SecureStoreEntryPresent { get; init; }

    /// <summary>The certificate's expiry for `mutual-tls` credentials. Null for other schemes or when absent.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>The client key's expiry for `signed-request` credentials. Null for other schemes or when absent.</summary>
    public DateTimeOffset? ClientKeyExpiresAtUtc { get; init; }
}
