using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Result of an authentication attempt.
/// </summary>
public record AuthResult(
    bool IsValid,
    SubscriptionTier Tier,
    DateTimeOffset? ExpiresAt,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Creates a successful auth result.
    /// </summary>
    public static AuthResult Valid(SubscriptionTier tier, DateTimeOffset? expiresAt = null) =>
        new(true, tier, expiresAt);

    /// <summary>
    /// Creates a failed auth result.
    /// </summary>
    public static AuthResult Invalid(string error) =>
        new(false, SubscriptionTier.Free, null, error);

    /// <summary>
    /// Creates a successful auth result for unauthenticated users.
    /// </summary>
    public static AuthResult FreeFallback(string reason) =>
        new(true, SubscriptionTier.Free, null, reason);
}
