using Microsoft.AspNetCore.Http;
using Belrorex.Bridge.Services.Billing;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Resolves the org's bounded capability snapshot for each request and
/// populates TenantContext.Entitlement and TenantContext.SubscriptionTier.
/// Falls back to an empty EntitlementSnapshot when no snapshot can be obtained,
/// so downstream filters (RequireTierFilter, RequireCapabilityFilter, etc.)
/// see a non-null snapshot.
/// </summary>
public sealed class SubscriptionRefreshMiddleware
{
    private readonly RequestDelegate _next;

    public SubscriptionRefreshMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, TenantContext tenant, ISubscriptionTierResolver resolver)
    {
        // Requests without an org id pass an empty string to the resolver.
        var snapshot = await resolver.ResolveEntitlementAsync(tenant.OrgId ?? string.Empty, context.RequestAborted);
        tenant.Entitlement = snapshot ?? EntitlementSnapshot.Empty("development_uat");
        // The tier is derived from capabilities and replaces any value set from token claims.
        // "platform:enterprise" gives "enterprise", any other non-empty set such as
        // {"loft:monitor"} gives "pro", and none gives "free".
        tenant.SubscriptionTier = tenant.Entitlement.Has("platform:enterprise") ? "enterprise"
            : tenant.Entitlement.Capabilities.Count > 0 ? "pro"
            : "free";
        await _next(context);
    }
}
