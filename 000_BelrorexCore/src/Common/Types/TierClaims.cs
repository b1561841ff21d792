namespace Belrorex.Core.Common.Types;

/// <summary>
/// Maps the tier string carried in a token claim (e.g. "pro", "enterprise", "free") to a
/// <see cref="SubscriptionTier"/>.
/// </summary>
public static class TierClaims
{
    /// <summary>
    /// "pro" is the claim form of <see cref="SubscriptionTier.Professional"/>; any other value that
    /// names a tier (case-insensitive, with '-' or '_' ignored) maps to that tier, and anything else to
    /// <see cref="SubscriptionTier.Free"/>.
    /// </summary>
    public static SubscriptionTier ToTier(string? claim)
    {
        var normalized = (claim ?? string.Empty).Trim().Replace("-", string.Empty).Replace("_", string.Empty);
        if (string.Equals(normalized, "pro", StringComparison.OrdinalIgnoreCase))
            return SubscriptionTier.Professional;

        return Enum.TryParse<SubscriptionTier>(normalized, ignoreCase: true, out var tier)
               && Enum.IsDefined(tier)
               && !int.TryParse(normalized, out _)
            ? tier
            : SubscriptionTier.Free;
    }
}
