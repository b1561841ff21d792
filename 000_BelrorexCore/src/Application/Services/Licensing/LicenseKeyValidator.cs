using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belrorex.Core.Common.Types;

namespace Belrorex.Core.Application.Services.Licensing;

/// <summary>
/// Verifies offline licence keys. A key is <c>base64url(payload JSON) "." base64url(signature)</c>, where
/// the signature is ECDSA P-256 / SHA-256 (IEEE P1363 form) over the payload bytes, made with the
/// vendor's private key and checked against the public key from <see cref="ILicensePublicKeyProvider"/>.
/// The payload JSON holds <c>email</c>, <c>tier</c> and an optional <c>expiresAt</c>.
/// </summary>
public sealed class LicenseKeyValidator
{
    private readonly ILicensePublicKeyProvider _publicKeyProvider;
    private readonly ITimeProvider _timeProvider;

    public LicenseKeyValidator(ILicensePublicKeyProvider publicKeyProvider, ITimeProvider timeProvider)
    {
        _publicKeyProvider = publicKeyProvider;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Checks the key's signature, that it was issued to <paramref name="email"/> (case-insensitive) and
    /// that it has not expired.
    /// </summary>
    public LicenseValidationResult Validate(string licenseKey, string? email)
    {
        var parts = (licenseKey ?? string.Empty).Trim().Split('.');
        if (parts.Length != 2)
            return LicenseValidationResult.Invalid("Licence key is malformed");

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            payloadBytes = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            return LicenseValidationResult.Invalid("Licence key is malformed");
        }

        var publicKeyPem = _publicKeyProvider.GetPublicKeyPem();
        if (publicKeyPem is null)
            return LicenseValidationResult.Invalid("No licence public key is configured");

        using (var ecdsa = ECDsa.Create())
        {
            try
            {
                ecdsa.ImportFromPem(publicKeyPem);
            }
            catch (ArgumentException)
            {
                return LicenseValidationResult.Invalid("The licence public key is not a valid PEM key");
            }

            if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
                return LicenseValidationResult.Invalid("Licence key signature is invalid");
        }

        PayloadJson? json;
        try
        {
            json = JsonSerializer.Deserialize<PayloadJson>(payloadBytes, JsonOptions);
        }
        catch (JsonException)
        {
            return LicenseValidationResult.Invalid("Licence payload is malformed");
        }

        if (json?.Email is null || json.Tier is null)
            return LicenseValidationResult.Invalid("Licence payload is incomplete");

        if (!string.Equals(json.Email.Trim(), email?.Trim(), StringComparison.OrdinalIgnoreCase))
            return LicenseValidationResult.Invalid("Licence key was issued to another e-mail address");

        if (json.ExpiresAt is { } expiry && expiry <= _timeProvider.GetUtcNow())
            return LicenseValidationResult.Invalid("Licence key has expired");

        return LicenseValidationResult.Valid(new LicensePayload(json.Email, TierClaims.ToTier(json.Tier), json.ExpiresAt));
    }

    private static byte[] FromBase64Url(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed class PayloadJson
    {
        public string? Email { get; set; }
        public string? Tier { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
    }
}
