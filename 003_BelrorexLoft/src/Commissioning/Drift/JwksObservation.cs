namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// One published verification key as observed on an org's JWKS endpoint.
/// The thumbprint is the stable identity for drift comparison — the same
/// SHA-256-of-PKIX scheme <c>Belrorex.Core</c>'s <c>BundleSigningKeyRecord.FromPublicKey</c>
/// and the org signature endpoint's <c>keyId</c> use, so record identity
/// and published-key identity are never two different things.
/// </summary>
public sealed record PublishedKeyObservation
{
    /// <summary>
    /// The endpoint's self-declared key id. Drift comparison should match on PublicKeyThumbprint
    /// instead, since this value only repeats what the endpoint claims.
    /// </summary>
    public required string KeyId { get; init; }

    /// <summary>`RSA` or `EC` from the JWK <c>kty</c> member. Null if absent.</summary>
    public string? KeyType { get; init; }

    /// <summary>The JWK <c>alg</c> member (for example `RS256`, `ES256`). Null if absent.</summary>
    public string? Algorithm { get; init; }

    /// <summary>The JWK <c>use</c> member, for example `sig`. Null if absent.</summary>
    public string? Use { get; init; }

    /// <summary>
    /// SHA-256 over the key's PKIX-encoded SubjectPublicKeyInfo, uppercase hex —
    /// derived locally from the public JWK members (n and e for RSA, x and y for
    /// EC) rather than taken from trusting the endpoint's own keyId, which would
    /// only confirm what the endpoint already claims.
    /// </summary>
    public required string PublicKeyThumbprint { get; init; }
}

/// <summary>
/// The result of fetching an org's JWKS verification endpoint.
/// </summary>
public sealed record JwksObservation
{
    /// <summary>
    /// False when the endpoint was unreachable or returned a non-success
    /// status — a drift the caller needs to be able to distinguish from an
    /// empty key set (an empty but reachable endpoint).
    /// </summary>
    public required bool Fetched { get; init; }

    /// <summary>
    /// Defaults to an empty list, so this is never null, even when Fetched is false. An empty list
    /// alone cannot tell an unreachable endpoint from a reachable one with no keys; read Fetched
    /// for that.
    /// </summary>
    public IReadOnlyList<PublishedKeyObservation> Keys { get; init; } = Array.Empty<PublishedKeyObservation>();
}
