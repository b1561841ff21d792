/*
 * Maps three admin-only routes for an organization's SSO providers: listing them through the SSO
 * factory, saving a new provider configuration through the enterprise repository, and deleting one
 * by provider type. Every handler first parses the tenant's org id (and, for configuration, the
 * user id) as a GUID and answers 400 if that fails, so no lookup runs without a valid org.
 * Repository failures become problem responses carrying the error message.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// SSO provider configuration endpoints for enterprise org admins.
/// All endpoints require the LoftAdmin policy.
/// </summary>
public static class SsoEndpoints
{
    /// <summary>Registers SSO endpoints under /loft/sso.</summary>
    public static RouteGroupBuilder MapSsoEndpoints(this RouteGroupBuilder group)
    {
        // The policy is attached to the sub-group, so every route mapped on ssoGroup inherits it;
        // routes added directly on group would not.
        var ssoGroup = group.MapGroup("/loft/sso")
            .RequireAuthorization("LoftAdmin");

        ssoGroup.MapGet("/providers", async (
            TenantContext tenant,
            [FromServices] ISsoProviderFactory ssoFactory) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId))
                return Results.BadRequest("Invalid org context");

            // Stored providers are projected through SsoProviderResponse.From rather than returned
            // as they are.
            var providers = await ssoFactory.GetConfiguredProvidersAsync(orgId);
            return Results.Ok(providers.Select(SsoProviderResponse.From));
        });

        ssoGroup.MapPost("/configure", async (
            ConfigureSsoRequest request,
            TenantContext tenant,
            [FromServices] IEnterpriseRepository repo) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId) ||
                !Guid.TryParse(tenant.UserId, out var userId))
                return Results.BadRequest("Invalid auth context");

            // Each call builds a fresh record with a new Id, Enabled forced to true and both
            // timestamps set to now; CreatedBy comes from the tenant's user id, not from the
            // request.
            var config = new SsoProviderConfig
            {
                Id = Guid.NewGuid(),
                OrgId = orgId,
                ProviderType = request.ProviderType,
                DisplayName = request.DisplayName,
                MetadataUrl = request.MetadataUrl,
                MetadataXml = request.MetadataXml,
                ClientId = request.ClientId,
                ClientSecret = request.ClientSecret,
                IssuerUrl = request.IssuerUrl,
                Enabled = true,
                JitProvisioning = request.JitProvisioning,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            var result = await repo.UpsertSsoProviderAsync(config);
            // On success the 201 Location points at the provider list route, not at the new
            // record.
            return result.IsSuccess
                ? Results.Created("/api/loft/sso/providers", SsoProviderResponse.From(config))
                : Results.Problem(result.Error.Message);
        });

        ssoGroup.MapDelete("/providers/{providerType}", async (
            string providerType,
            TenantContext tenant,
            [FromServices] IEnterpriseRepository repo) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId))
                return Results.BadRequest("Invalid org context");

            // Deletion is keyed by org and provider type, not by a record Id.
            var result = await repo.DeleteSsoProviderAsync(orgId, providerType);
            return result.IsSuccess
                ? Results.NoContent()
                : Results.Problem(result.Error.Message);
        });

        // Returning the sub-group lets the caller add further conventions to just these routes.
        return ssoGroup;
    }
}
