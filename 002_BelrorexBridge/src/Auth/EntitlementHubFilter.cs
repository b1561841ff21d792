/*
 * Gates SignalR hubs on a workspace capability. Connecting and every method invocation run the
 * same check before handing off to the next step in the pipeline. A failed check throws a
 * HubException, so the call never reaches the hub. The hub's concrete type picks the capability,
 * and unlisted hubs pass unchecked. On success the resolved entitlement is stored on the
 * TenantContext taken from the same service provider.
 */
using Microsoft.AspNetCore.SignalR;
using Belrorex.Bridge.Hubs;
using Belrorex.Bridge.Services.Billing;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Enforces loft capability entitlement on SignalR connect and method invocation (spec 099 US2).
/// </summary>
public sealed class EntitlementHubFilter : IHubFilter
{
    public async Task OnConnectedAsync(HubLifetimeContext context, Func<HubLifetimeContext, Task> next)
    {
        await RequireAsync(context.Hub, context.ServiceProvider, context.Context.ConnectionAborted);
        await next(context);
    }

    public async ValueTask<object?> InvokeMethodAsync(
        HubInvocationContext invocationContext,
        Func<HubInvocationContext, ValueTask<object?>> next)
    {
        await RequireAsync(invocationContext.Hub, invocationContext.ServiceProvider, invocationContext.Context.ConnectionAborted);
        return await next(invocationContext);
    }

    private static async Task RequireAsync(
        Hub hub,
        IServiceProvider services,
        CancellationToken ct)
    {
        var capability = hub switch
        {
            LoftIntelligenceHub => "loft:intelligence",
            LoftHub or LoftDashboardHub => "loft:monitor",
            _ => null
        };
        if (capability is null)
        {
            return;
        }

        var tenant = services.GetRequiredService<TenantContext>();

        var resolver = services.GetRequiredService<ISubscriptionTierResolver>();
        // A null OrgId is sent as an empty string. A null entitlement fails the check below just
        // like a missing capability, because a null result is not true.
        var entitlement = await resolver.ResolveEntitlementAsync(tenant.OrgId ?? string.Empty, ct);
        if (entitlement?.Has(capability) != true)
        {
            throw new HubException($"The '{capability}' capability is not active for this workspace.");
        }

        tenant.Entitlement = entitlement;
    }
}
