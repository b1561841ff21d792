using Belrorex.Core.Common.Types;

namespace Belrorex.Core.Application.Services.Licensing;

/// <summary>
/// The signed content of a licence key.
/// </summary>
/// <param name="Email">The e-mail address the licence was issued to.</param>
/// <param name="Tier">The tier the licence grants.</param>
/// <param name="ExpiryDate">When the licence ends; null for a licence without expiry.</param>
public sealed record LicensePayload(string Email, SubscriptionTier Tier, DateTimeOffset? ExpiryDate);

/// <summary>
/// The outcome of <see cref="LicenseKeyValidator.Validate"/>.
/// </summary>
/// <param name="IsValid">True when the key's signature, e-mail and expiry all check out.</param>
/// <param name="Payload">The verified payload of a valid key; null otherwise.</param>
/// <param name="ErrorMessage">Why the key was refused; null for a valid key.</param>
public sealed record LicenseValidationResult(bool IsValid, LicensePayload? Payload, string? ErrorMessage)
{
    /// <summary>A valid key carrying <paramref name="payload"/>.</summary>
    public static LicenseValidationResult Valid(LicensePayload payload) => new(true, payload, null);

    /// <summary>A refused key.</summary>
    public static LicenseValidationResult Invalid(string error) => new(false, null, error);
}
