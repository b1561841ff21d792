using System.Text.Json;

namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>
/// The control plane's policy signing key, pinned at enrollment: every policy envelope must carry
/// this key id and verify under this public key.
/// </summary>
public sealed record LumenManagedTrust
{
    public required string Issuer { get; init; }
    public required string KeyId { get; init; }

    /// <summary>Signature algorithm; RS256 (RSASSA-PKCS1-v1_5 with SHA-256).</summary>
    public string Algorithm { get; init; } = "RS256";

    /// <summary>The public key as a JWK (<c>kty</c> RSA, <c>n</c>, <c>e</c>).</summary>
    public required JsonElement PublicJwk { get; init; }
}
