using Microsoft.AspNetCore.Http;
using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Endpoint filter that requires a specific Loft capability before the request executes.
/// Returns 402 Payment Required (via ApiResults.SubscriptionRequired) when the capability
/// is absent from the entitlement snapshot. Attach via RequireCapability() extension.
/// </summary>
public sealed class RequireCapabilityFilter : IEndpointFilter
{
    private readonly string _capability;

    public RequireCapabilityFilter(string capability) => _capability = capability;

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        // This throws if TenantContext is not registered in the request scope.
        var tenantContext = context.HttpContext.RequestServices.GetRequiredService<TenantContext>();

        // A null Entitlement is treated the same as a missing capability, so the request is
        // refused with 402.
        if (tenantContext.Entitlement?.Has(_capability) == true)
            return await next(context);

        return ApiResults.SubscriptionRequired(
            $"The '{_capability}' capability is not active for this workspace. " +
            "Sign in with a qualifying subscription or manage billing at account.billing.example.");
    }
}
