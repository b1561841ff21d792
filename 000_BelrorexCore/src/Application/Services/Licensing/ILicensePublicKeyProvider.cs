namespace Belrorex.Core.Application.Services.Licensing;

/// <summary>
/// Supplies the public key that licence key signatures are verified against.
/// </summary>
public interface ILicensePublicKeyProvider
{
    /// <summary>The PEM-encoded (SubjectPublicKeyInfo) ECDSA P-256 public key, or null when none is configured.</summary>
    string? GetPublicKeyPem();
}
