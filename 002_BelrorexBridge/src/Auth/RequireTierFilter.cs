using Microsoft.AspNetCore.Http;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Endpoint filter that short-circuits the request with 402 Payment Required when
/// the resolved effective tier is below the required tier. Attach via
/// <see cref="RequireTierExtensions"/>.
/// </summary>
public sealed class RequireTierFilter : IEndpointFilter
{
    private readonly SubscriptionTier _minimumTier;

    public RequireTierFilter(SubscriptionTier minimumTier) => _minimumTier = minimumTier;

    // Premium < Professional < Enterprise. Free and any other tier rank below
    // Premium — endpoints that gate Premium block a Free workspace.
    internal static int Rank(SubscriptionTier tier) => tier switch
    {
        SubscriptionTier.Premium => 1,
        SubscriptionTier.Professional => 2,
        SubscriptionTier.Enterprise => 3,
        _ => 0
    };

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        // The tier comes from IEffectiveTier, not from TenantContext.SubscriptionTier.
        var tier = await http.RequestServices.GetRequiredService<IEffectiveTier>()
            .ResolveAsync(http.RequestAborted);

        // The comparison uses Rank, not enum order. Professional (2) passes a Premium gate (1).
        // Free and unrecognised tiers both rank 0, so a Free minimum admits every caller.
        if (Rank(tier) >= Rank(_minimumTier))
            return await next(context);

        return ApiResults.SubscriptionRequired(
            $"This operation requires the {_minimumTier} tier or higher " +
            $"(current tier: {tier}). Sign in with a qualifying subscription " +
            "or upgrade at account.billing.example.");
    }
}
