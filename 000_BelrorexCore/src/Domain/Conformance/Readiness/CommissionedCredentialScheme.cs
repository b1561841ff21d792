namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// How a commissioned endpoint authenticates its callers.
/// </summary>
public enum CommissionedCredentialScheme
{
    /// <summary>The endpoint is open; no credential is presented.</summary>
    None,

    /// <summary>HTTP Basic authentication.</summary>
    Basic,

    /// <summary>A bearer token presented in the Authorization header.</summary>
    Bearer,

    /// <summary>An OAuth 2.0 client-credentials grant with a client secret.</summary>
    ClientCredentials,

    /// <summary>Requests signed with a client key (for example a SMART backend-services client assertion).</summary>
    SignedRequest,

    /// <summary>A client certificate presented during the TLS handshake.</summary>
    MutualTls
}
