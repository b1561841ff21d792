namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// The OpenID Connect discovery document an endpoint's issuer publishes at
/// <c>.well-known/openid-configuration</c>.
/// </summary>
public sealed record OidcDiscoveryObservation
{
    /// <summary>False when no discovery document could be read.</summary>
    public required bool Discovered { get; init; }

    /// <summary>The declared <c>issuer</c>.</summary>
    public string? Issuer { get; init; }

    /// <summary>The declared <c>jwks_uri</c>.</summary>
    public string? JwksUri { get; init; }

    /// <summary>The audiences the issuer declares it serves.</summary>
    public IReadOnlyList<string> AudiencesSupported { get; init; } = Array.Empty<string>();

    /// <summary>The declared <c>scopes_supported</c>.</summary>
    public IReadOnlyList<string> ScopesSupported { get; init; } = Array.Empty<string>();

    /// <summary>The declared <c>id_token_signing_alg_values_supported</c>.</summary>
    public IReadOnlyList<string> IdTokenSigningAlgValuesSupported { get; init; } = Array.Empty<string>();

    /// <summary>The declared <c>response_types_supported</c>.</summary>
    public IReadOnlyList<string> ResponseTypesSupported { get; init; } = Array.Empty<string>();
}
