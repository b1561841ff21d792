using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// Registers the per-request <see cref="TenantContext"/> on its own, so the tenant probes resolve
/// it even where <see cref="AuthServiceExtensions.AddBelrorexAuth"/> (which registers it too) is not
/// called. <see cref="AuthServiceExtensions.UseTenantContext"/> fills it from the request's claims.
/// </summary>
public static class TenantContextServiceExtensions
{
    /// <summary>Adds the scoped <see cref="TenantContext"/> unless it is already registered.</summary>
    public static IServiceCollection AddTenantContext(this IServiceCollection services)
    {
        services.TryAddScoped<TenantContext>();
        return services;
    }
}
