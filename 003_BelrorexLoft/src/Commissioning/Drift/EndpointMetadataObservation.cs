using System.Text.Json;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Frozen, versioned snapshot of the public-metadata posture of one endpoint
/// at one point in time.
///
/// Captures only public-side state: discovery documents, JWKS, capability
/// claims, redirect posture, TLS state, expiry windows. Never carries
/// credentials, private keys, or signing material.
/// </summary>
public sealed record EndpointMetadataObservation
{
    /// <summary>
    /// Schema version of this snapshot format.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to the current format only when built in code; a value read back from JSON replaces
    /// it, so an older saved baseline keeps its own number.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string CommissionId { get; init; }
    public required string EndpointId { get; init; }
    public required DateTimeOffset ObservedAtUtc { get; init; }
    public required EndpointPublicationObservation Publication { get; init; }
    /// <summary>
    /// Every section from here down may be null; only the identifiers, timestamp and Publication
    /// must be set.
    /// </summary>
    public CapabilityClaimsObservation? Capability { get; init; }
    public PackageContextObservation? PackageContext { get; init; }
    public SmartDiscoveryObservation? Smart { get; init; }
    public OidcDiscoveryObservation? Oidc { get; init; }
    public JwksObservation? Jwks { get; init; }
    public TransportPostureObservation? Transport { get; init; }
    public RedirectBehaviorObservation? Redirects { get; init; }
    public CredentialExpiryObservation? Credential { get; init; }

    /// <summary>
    /// Both directions use MetadataDriftJson, so saving and reading share one set of rules.
    /// </summary>
    public string ToJson() => MetadataDriftJson.Serialize(this);

    public static EndpointMetadataObservation FromJson(string json)
        => MetadataDriftJson.Deserialize<EndpointMetadataObservation>(json);
}
