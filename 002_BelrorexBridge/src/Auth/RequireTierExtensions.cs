using Microsoft.AspNetCore.Builder;
using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Chained onto a Minimal API route (or route group) after MapGet/MapPost/etc.
/// to gate it behind a minimum subscription tier, a Loft capability or a daily
/// free-tier cap. Each returns the route builder itself so they compose with
/// other extensions (e.g. <c>.RequireAuthorization()</c>, <c>.AddEndpointFilter(...)</c>).
/// </summary>
public static class RequireTierExtensions
{
    /// <summary>
    /// Requires the caller's effective tier to meet the minimum tier in the
    /// Premium &lt; Professional &lt; Enterprise ladder. Returns 402 Payment Required
    /// for callers below the threshold.
    /// </summary>
    public static TBuilder RequireTier<TBuilder>(this TBuilder builder, SubscriptionTier minimumTier)
        where TBuilder : Microsoft.AspNetCore.Builder.IEndpointConventionBuilder
    {
        // Each call adds its own filter. Stacking several on one route means every one must pass.
        builder.AddEndpointFilter(new RequireTierFilter(minimumTier));
        return builder;
    }

    /// <summary>
    /// Requires the caller's workspace to hold a specific Loft capability key.
    /// Evaluates against the bounded EntitlementSnapshot populated by
    /// SubscriptionRefreshMiddleware. Returns 402 Payment Required for callers
    /// without the capability (e.g. "loft:monitor").
    /// </summary>
    public static TBuilder RequireCapability<TBuilder>(this TBuilder builder, string capability)
        where TBuilder : Microsoft.AspNetCore.Builder.IEndpointConventionBuilder
    {
        // Prefer the LoftCapabilities constants to literal keys, so the gate and the snapshot use
        // the same string.
        builder.AddEndpointFilter(new RequireCapabilityFilter(capability));
        return builder;
    }

    public static TBuilder RequireFreeTierCap<TBuilder>(this TBuilder builder, string eventType, int dailyCap)
        where TBuilder : Microsoft.AspNetCore.Builder.IEndpointConventionBuilder
    {
        // The event type and daily cap are passed through to FreeTierCapFilter unchanged. The
        // builder is returned so calls can be chained.
        builder.AddEndpointFilter(new FreeTierCapFilter(eventType, dailyCap));
        return builder;
    }
}
