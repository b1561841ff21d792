namespace Belrorex.Bridge.Auth;

/// <summary>
/// One organisation's configured single sign-on provider.
/// </summary>
public interface ISsoProvider
{
    /// <summary>The provider type (e.g. "saml", "oidc", "workos").</summary>
    string ProviderType { get; }

    /// <summary>Exchanges a SAML assertion or an authorization code for the signed-in user.</summary>
    Task<SsoAuthResult> AuthenticateAsync(string assertionOrCode, CancellationToken ct = default);

    /// <summary>Checks whether an SSO session token is still valid.</summary>
    Task<bool> ValidateSessionAsync(string sessionToken, CancellationToken ct = default);
}
