/*
 * Registers one endpoint that returns the feature flag service's full flag list for the caller's
 * organization, wrapped in a 200 response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Services.FeatureFlags;

namespace Belrorex.Bridge.Endpoints;

public static class FeatureEndpoints
{
    public static IEndpointRouteBuilder MapFeatureEndpoints(this IEndpointRouteBuilder app)
    {
        // GET /api/features — list all features with on/off state for the current tenant
        app.MapGet("/api/features", (
            TenantContext tenant,
            [FromServices] IFeatureFlagService flags) =>
        {
            // Unauthenticated callers pass a null tenant id, so the service is asked for flags
            // without any organization.
            var tenantId = tenant.IsAuthenticated ? tenant.OrgId : null;
            return Results.Ok(flags.GetAllFlags(tenantId));
        });

        return app;
    }
}
