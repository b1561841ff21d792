namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// The signature over a commissioned assertion set: which key signed it and the signature bytes.
/// </summary>
public sealed record CommissionedArtifactSignature
{
    /// <summary>The signing key's identifier.</summary>
    public required string KeyId { get; init; }

    /// <summary>The signature algorithm (<see cref="EcdsaP256Sha256"/>).</summary>
    public required string Algorithm { get; init; }

    /// <summary>The signature, base64.</summary>
    public required string Value { get; init; }

    /// <summary>ECDSA over P-256 with SHA-256, IEEE P1363 signature format.</summary>
    public const string EcdsaP256Sha256 = "ES256";
}
