/*
 * Reports authentication state, tier and profile from the per-request TenantContext without any
 * I/O, returning completed tasks.
 */
using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Auth provider for server mode that reads tenant info from JWT claims
/// via the TenantContext middleware, rather than a local file.
/// </summary>
public class SupabaseAuthProvider : IAuthProvider
{
    private readonly TenantContext _tenantContext;

    public SupabaseAuthProvider(TenantContext tenantContext)
    {
        _tenantContext = tenantContext;
    }

    public bool IsAuthenticated => _tenantContext.IsAuthenticated;

    public Task<AuthResult> ValidateAsync(CancellationToken cancellationToken = default)
    {
        if (!_tenantContext.IsAuthenticated)
        {
            return Task.FromResult(AuthResult.Invalid("Not authenticated via Supabase"));
        }

        // SubscriptionTier comes from the JWT claim set by TenantMiddleware, or
        // SubscriptionRefreshMiddleware may have replaced it with "enterprise", "pro" or "free",
        // depending on which ran.
        var tier = ParseTier(_tenantContext.SubscriptionTier);

        return Task.FromResult(AuthResult.Valid(tier));
    }

    public Task<UserProfile?> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        if (!_tenantContext.IsAuthenticated)
        {
            return Task.FromResult<UserProfile?>(null);
        }

        var tier = ParseTier(_tenantContext.SubscriptionTier);

        // Username falls back to the part of Email before '@', then to UserId, then to "unknown".
        // ActivationDate is MinValue because no activation time is known.
        var profile = new UserProfile(
            Username: _tenantContext.Email?.Split('@')[0] ?? _tenantContext.UserId ?? "unknown",
            Email: _tenantContext.Email ?? "",
            Tier: tier,
            ActivationDate: DateTimeOffset.MinValue,
            Preferences: new Dictionary<string, string>());

        return Task.FromResult<UserProfile?>(profile);
    }

    /// <summary>
    /// A null or blank string maps to Free without calling TierClaims.
    /// </summary>
    private static SubscriptionTier ParseTier(string? tierString)
        => string.IsNullOrWhiteSpace(tierString) ? SubscriptionTier.Free : TierClaims.ToTier(tierString);
}
