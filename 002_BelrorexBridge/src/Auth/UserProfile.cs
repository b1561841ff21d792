using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// User profile information from third-party auth.
/// </summary>
public record UserProfile(
    string Username,
    string? Email,
    SubscriptionTier Tier,
    DateTimeOffset ActivationDate,
    Dictionary<string, string>? Preferences);
