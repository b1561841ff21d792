using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Core.Application.Services.Conformance.Readiness;

/// <summary>
/// Signs and verifies commissioned assertion sets. The signed bytes are the set's
/// <see cref="ReadinessContractJson"/> form with <see cref="CommissionedAssertionSet.Signature"/>
/// removed, signed with ECDSA P-256 / SHA-256; keys travel as base64 SubjectPublicKeyInfo
/// (public) and PKCS#8 (private).
/// </summary>
public sealed class CommissionedArtifactSigner
{
    /// <summary>The bytes a signature covers: the set without its signature.</summary>
    public static byte[] SignedBytes(CommissionedAssertionSet artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(artifact with { Signature = null }, ReadinessContractJson.Options));
    }

    /// <summary>Returns the set signed under <paramref name="keyId"/> with the PKCS#8 private key given.</summary>
    public CommissionedAssertionSet Sign(CommissionedAssertionSet artifact, string keyId, string privateKeyPkcs8Base64)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPkcs8Base64);

        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        var signature = key.SignData(SignedBytes(artifact), HashAlgorithmName.SHA256);
        return artifact with
        {
            Signature = new CommissionedArtifactSignature
            {
                KeyId = keyId,
                Algorithm = CommissionedArtifactSignature.EcdsaP256Sha256,
                Value = Convert.ToBase64String(signature),
            },
        };
    }

    /// <summary>
    /// True when the set carries an ES256 signature that verifies under the SubjectPublicKeyInfo
    /// key given. A malformed key or signature verifies as false.
    /// </summary>
    public bool Verify(CommissionedAssertionSet artifact, string publicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        if (artifact.Signature is not { } signature ||
            !string.Equals(signature.Algorithm, CommissionedArtifactSignature.EcdsaP256Sha256, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            return false;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return key.VerifyData(SignedBytes(artifact), Convert.FromBase64String(signature.Value), HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
