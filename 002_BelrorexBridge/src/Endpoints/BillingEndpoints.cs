/*
 * Maps four billing routes under /billing that delegate to IStripeSubscriptionService for checkout
 * sessions, the customer portal, usage and subscription details. Each handler first resolves an
 * organisation id through ResolveOrgId and answers 401 when none is found. Otherwise the service's
 * URL or info object is wrapped in an ApiResponse and returned with 200.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.Billing;

namespace Belrorex.Bridge.Endpoints;

public static class BillingEndpoints
{
    public static RouteGroupBuilder MapBillingEndpoints(this RouteGroupBuilder group)
    {
        var billing = group.MapGroup("/billing");

        billing.MapPost("/checkout", async (
            CheckoutRequest request,
            TenantContext tenant,
            [FromServices] IAuthProvider authProvider,
            [FromServices] IStripeSubscriptionService svc) =>
        {
            var orgId = ResolveOrgId(tenant, authProvider);
            if (orgId is null) return Results.Unauthorized();

            // Only the session URL from the service reaches the client, wrapped in
            // CheckoutResponse. The price and redirect URLs are passed through unchecked.
            var url = await svc.CreateCheckoutSessionAsync(orgId, request.PriceId, request.SuccessUrl, request.CancelUrl);
            return Results.Ok(ApiResponse<CheckoutResponse>.Ok(new CheckoutResponse(url)));
        });

        billing.MapPost("/portal", async (
            PortalRequest request,
            TenantContext tenant,
            [FromServices] IAuthProvider authProvider,
            [FromServices] IStripeSubscriptionService svc) =>
        {
            var orgId = ResolveOrgId(tenant, authProvider);
            if (orgId is null) return Results.Unauthorized();

            // Same organisation gate as checkout. The return URL goes to the service as given, and
            // the resulting portal URL is wrapped in PortalResponse.
            var url = await svc.CreatePortalSessionAsync(orgId, request.ReturnUrl);
            return Results.Ok(ApiResponse<PortalResponse>.Ok(new PortalResponse(url)));
        });

        billing.MapGet("/usage", async (
            TenantContext tenant,
            [FromServices] IAuthProvider authProvider,
            [FromServices] IStripeSubscriptionService svc) =>
        {
            var orgId = ResolveOrgId(tenant, authProvider);
            if (orgId is null) return Results.Unauthorized();

            // Usage and subscription objects from the service are returned unchanged as the
            // response data.
            var usage = await svc.GetUsageAsync(orgId);
            return Results.Ok(ApiResponse<UsageInfoResponse>.Ok(usage));
        });

        billing.MapGet("/subscription", async (
            TenantContext tenant,
            [FromServices] IAuthProvider authProvider,
            [FromServices] IStripeSubscriptionService svc) =>
        {
            var orgId = ResolveOrgId(tenant, authProvider);
            if (orgId is null) return Results.Unauthorized();

            var subscription = await svc.GetSubscriptionAsync(orgId);
            return Results.Ok(ApiResponse<SubscriptionInfoResponse>.Ok(subscription));
        });

        // Returns the outer group passed in, not the /billing sub-group.
        return group;
    }

    /// <summary>
    /// Tenant context takes priority: an authenticated tenant with an OrgId uses that id.
    /// Otherwise, any caller the provider reports as authenticated shares the single id "local". An
    /// authenticated tenant without an OrgId still falls through to the provider check, and null
    /// means neither applies.
    /// </summary>
    private static string? ResolveOrgId(TenantContext tenant, IAuthProvider authProvider)
    {
        if (tenant.IsAuthenticated && tenant.OrgId is not null)
            return tenant.OrgId;

        // Local mode: use "local" as org ID when authenticated via license
        if (authProvider.IsAuthenticated)
            return "local";

        return null;
    }
}
