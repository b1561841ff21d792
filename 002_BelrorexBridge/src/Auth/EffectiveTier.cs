/*
 * Resolves the caller's subscription tier for both tier and telemetry consumers. It prefers the
 * tier already carried on the request's TenantContext and asks the auth provider only when that is
 * blank.
 */
namespace Belrorex.Bridge.Auth;

using System.Threading;
using System.Threading.Tasks;
using Belrorex.Core.Common.Types;

public sealed class EffectiveTier : IEffectiveTier, Belrorex.Bridge.Telemetry.ITelemetryTierResolver
{
    private readonly TenantContext _tenant;
    private readonly IAuthProvider _authProvider;

    public EffectiveTier(TenantContext tenant, IAuthProvider authProvider)
    {
        _tenant = tenant;
        _authProvider = authProvider;
    }

    public async Task<SubscriptionTier> ResolveAsync(CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(_tenant.SubscriptionTier))
            return TierClaims.ToTier(_tenant.SubscriptionTier);

        // Nothing is cached here, so each call made while the tenant tier is blank runs a full
        // provider validation.
        var result = await _authProvider.ValidateAsync(ct);
        return result.Tier;
    }
}
