/*
 * Defines the string identifiers for metadata drift signals as constants, grouped by what drifted:
 * endpoint and publication state, FHIR capability contents and packages, SMART discovery, OIDC
 * discovery and signing keys, transport, certificates and redirects, and credentials and client
 * keys. Every value is LOFT_DRIFT_ followed by the member name in upper snake case, so a value can
 * be found from its name and the reverse. Because these are const, consuming assemblies compile
 * the string in, and a changed value reaches them only when they are rebuilt.
 */
namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Live metadata-drift signal identifiers Belrorex Loft emits to Belrorex's shared
/// alert/intelligence machinery. Local and inspectable — never refs,
/// review-packet cards, or promotions.
/// </summary>
public static class MetadataDriftSignals
{
    /// <summary>
    /// Endpoint-level signals. Unreachable and Recovered are separate codes, so a consumer tells
    /// opening from recovery by the value alone.
    /// </summary>
    public const string EndpointUnreachable = "LOFT_DRIFT_ENDPOINT_UNREACHABLE";
    public const string EndpointRecovered = "LOFT_DRIFT_ENDPOINT_RECOVERED";
    public const string PublicationStatusChanged = "LOFT_DRIFT_PUBLICATION_STATUS_CHANGED";
    /// <summary>
    /// Not the same identifier as ReachabilityLimits.CapabilityUnreadable, whose value begins
    /// LOFT_REACHABILITY_; the shared member name does not make the strings equal.
    /// </summary>
    public const string CapabilityUnreadable = "LOFT_DRIFT_CAPABILITY_UNREADABLE";

    /// <summary>
    /// Capability-statement drift. Withdrawals and additions get separate codes, and so do a
    /// missing package, a changed package version and a changed package digest.
    /// </summary>
    public const string FhirVersionChanged = "LOFT_DRIFT_FHIR_VERSION_CHANGED";
    public const string SoftwareChanged = "LOFT_DRIFT_SOFTWARE_CHANGED";
    public const string ResourceTypeWithdrawn = "LOFT_DRIFT_RESOURCE_TYPE_WITHDRAWN";
    public const string ResourceTypeAdded = "LOFT_DRIFT_RESOURCE_TYPE_ADDED";
    public const string InteractionWithdrawn = "LOFT_DRIFT_INTERACTION_WITHDRAWN";
    public const string SearchParameterWithdrawn = "LOFT_DRIFT_SEARCH_PARAMETER_WITHDRAWN";
    public const string SecurityServiceWithdrawn = "LOFT_DRIFT_SECURITY_SERVICE_WITHDRAWN";
    public const string PackageMissing = "LOFT_DRIFT_PACKAGE_MISSING";
    public const string PackageVersionChanged = "LOFT_DRIFT_PACKAGE_VERSION_CHANGED";
    public const string PackageDigestChanged = "LOFT_DRIFT_PACKAGE_DIGEST_CHANGED";

    public const string SmartDiscoveryLost = "LOFT_DRIFT_SMART_DISCOVERY_LOST";
    public const string SmartDiscoverySourceChanged = "LOFT_DRIFT_SMART_DISCOVERY_SOURCE_CHANGED";
    public const string SmartEndpointMoved = "LOFT_DRIFT_SMART_ENDPOINT_MOVED";
    public const string SmartCapabilityWithdrawn = "LOFT_DRIFT_SMART_CAPABILITY_WITHDRAWN";
    public const string SmartCapabilityAdded = "LOFT_DRIFT_SMART_CAPABILITY_ADDED";

    /// <summary>
    /// OIDC and JWKS drift. Replacing one signing key in place and replacing the whole key set are
    /// distinct codes, as are a key added and a key withdrawn.
    /// </summary>
    public const string OidcDiscoveryLost = "LOFT_DRIFT_OIDC_DISCOVERY_LOST";
    public const string JwksUriChanged = "LOFT_DRIFT_JWKS_URI_CHANGED";
    public const string SigningAlgorithmWithdrawn = "LOFT_DRIFT_SIGNING_ALGORITHM_WITHDRAWN";
    public const string ResponseTypeWithdrawn = "LOFT_DRIFT_RESPONSE_TYPE_WITHDRAWN";
    public const string IssuerChanged = "LOFT_DRIFT_ISSUER_CHANGED";
    public const string AudienceWithdrawn = "LOFT_DRIFT_AUDIENCE_WITHDRAWN";
    public const string ScopeWithdrawn = "LOFT_DRIFT_SCOPE_WITHDRAWN";
    public const string ScopeAdded = "LOFT_DRIFT_SCOPE_ADDED";
    public const string JwksUnavailable = "LOFT_DRIFT_JWKS_UNAVAILABLE";
    public const string SigningKeyAdded = "LOFT_DRIFT_SIGNING_KEY_ADDED";
    public const string SigningKeyWithdrawn = "LOFT_DRIFT_SIGNING_KEY_WITHDRAWN";
    public const string SigningKeyReplacedInPlace = "LOFT_DRIFT_SIGNING_KEY_REPLACED_IN_PLACE";
    public const string SigningKeySetReplaced = "LOFT_DRIFT_SIGNING_KEY_SET_REPLACED";

    /// <summary>
    /// Transport, certificate and redirect drift. Expiring-soon and expired are separate codes for
    /// certificates here, and likewise for credentials and client keys below.
    /// </summary>
    public const string TransportUnencrypted = "LOFT_DRIFT_TRANSPORT_UNENCRYPTED";
    public const string TlsProtocolChanged = "LOFT_DRIFT_TLS_PROTOCOL_CHANGED";
    public const string CertificateUntrusted = "LOFT_DRIFT_CERTIFICATE_UNTRUSTED";
    public const string CertificateRenewed = "LOFT_DRIFT_CERTIFICATE_RENEWED";
    public const string CertificateAuthorityChanged = "LOFT_DRIFT_CERTIFICATE_AUTHORITY_CHANGED";
    public const string CertificateExpiringSoon = "LOFT_DRIFT_CERTIFICATE_EXPIRING_SOON";
    public const string CertificateExpired = "LOFT_DRIFT_CERTIFICATE_EXPIRED";
    public const string RedirectIntroduced = "LOFT_DRIFT_REDIRECT_INTRODUCED";
    public const string RedirectOffCommissionedHost = "LOFT_DRIFT_REDIRECT_OFF_COMMISSIONED_HOST";
    public const string RedirectDowngradesTransport = "LOFT_DRIFT_REDIRECT_DOWNGRADES_TRANSPORT";
    public const string RedirectChainChanged = "LOFT_DRIFT_REDIRECT_CHAIN_CHANGED";

    /// <summary>
    /// Distinct from ReachabilityLimits.CredentialUnresolvable, which carries a LOFT_REACHABILITY_
    /// value instead.
    /// </summary>
    public const string CredentialUnresolvable = "LOFT_DRIFT_CREDENTIAL_UNRESOLVABLE";
    public const string CredentialExpired = "LOFT_DRIFT_CREDENTIAL_EXPIRED";
    public const string CredentialExpiringSoon = "LOFT_DRIFT_CREDENTIAL_EXPIRING_SOON";
    public const string ClientKeyExpired = "LOFT_DRIFT_CLIENT_KEY_EXPIRED";
    public const string ClientKeyExpiringSoon = "LOFT_DRIFT_CLIENT_KEY_EXPIRING_SOON";
}
