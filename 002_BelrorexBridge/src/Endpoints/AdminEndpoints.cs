/*
 * Registers the organization-admin HTTP API for role assignments, workspaces and SLA definitions
 * in a sub-group that requires the LoftAdmin authorization policy. Each handler first parses the
 * caller's org id (and, for writes, the user id) from the injected TenantContext as a Guid,
 * returning 400 when that fails, then calls an injected service or repository. Those calls return
 * results carrying IsSuccess, Value and Error: success becomes Ok, Created or NoContent with a
 * response DTO, and failure becomes a problem response or, for SLA lookups, a 404. Workspace child
 * routes and SLA reads confirm the target belongs to the caller's org before acting.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Endpoints;

public static class AdminEndpoints
{
    /// <summary>
    /// Returns the new admin sub-group rather than the group passed in, so anything a caller maps
    /// on the return value also sits under /loft/admin with the policy.
    /// </summary>
    public static RouteGroupBuilder MapAdminEndpoints(this RouteGroupBuilder group)
    {
        // Every route below inherits the LoftAdmin policy, so requests that fail it are rejected
        // before any handler runs.
        var admin = group.MapGroup("/loft/admin").RequireAuthorization("LoftAdmin");

        // Roles
        admin.MapGet("/roles", async (TenantContext tenant, [FromServices] IRbacService rbac) =>
        {
            // TenantContext holds the org id as a string, so a missing or malformed value gives
            // 400 before the service is called.
            if (!Guid.TryParse(tenant.OrgId, out var orgId)) return Results.BadRequest("Invalid org context");
            var result = await rbac.GetOrgRolesAsync(orgId);
            return result.IsSuccess
                ? Results.Ok(result.Value!.Select(RoleAssignmentResponse.From))
                : Results.Problem(result.Error!.Message);
        });

        // Both ids are required here because the caller's user id is recorded as the granter of
        // the role.
        admin.MapPost("/roles", async (AssignRoleRequest request, TenantContext tenant, [FromServices] IRbacService rbac) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId) || !Guid.TryParse(tenant.UserId, out var granterId))
                return Results.BadRequest("Invalid auth context");
            // With ignoreCase, "admin" and "Admin" parse alike; Enum.TryParse also accepts numeric
            // strings and parses them to the enum's underlying value.
            if (!Enum.TryParse<LoftRole>(request.Role, ignoreCase: true, out var role))
                return Results.BadRequest($"Invalid role: {request.Role}");
            var result = await rbac.AssignRoleAsync(request.UserId, orgId, role, request.ScopeInterfaceId, granterId);
            return result.IsSuccess
                ? Results.Created($"/api/loft/admin/roles/{result.Value!.Id}", RoleAssignmentResponse.From(result.Value))
                : Results.Problem(result.Error!.Message);
        });

        // The guid route constraint means a non-Guid userId never matches this route.
        admin.MapDelete("/roles/{userId:guid}", async (Guid userId, TenantContext tenant, [FromServices] IRbacService rbac) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId)) return Results.BadRequest("Invalid org context");
            var result = await rbac.RevokeRoleAsync(userId, orgId);
            return result.IsSuccess ? Results.NoContent() : Results.Problem(result.Error!.Message);
        });

        // Workspaces
        admin.MapGet("/workspaces", async (TenantContext tenant, [FromServices] IEnterpriseRepository repo) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId)) return Results.BadRequest("Invalid org context");
            var result = await repo.GetWorkspacesAsync(orgId);
            return result.IsSuccess
                ? Results.Ok(result.Value!.Select(WorkspaceResponse.From))
                : Results.Problem(result.Error!.Message);
        });

        admin.MapPost("/workspaces", async (CreateWorkspaceRequest request, TenantContext tenant, [FromServices] IEnterpriseRepository repo) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId) || !Guid.TryParse(tenant.UserId, out var createdBy))
                return Results.BadRequest("Invalid auth context");
            // The server assigns Id, CreatedBy and both timestamps; the request supplies only Name
            // and Description.
            var workspace = new Workspace
            {
                Id = Guid.NewGuid(), OrgId = orgId, Name = request.Name,
                Description = request.Description, CreatedBy = createdBy,
                CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
            };
            var result = await repo.CreateWorkspaceAsync(workspace);
            return result.IsSuccess
                ? Results.Created($"/api/loft/admin/workspaces/{result.Value!.Id}", WorkspaceResponse.From(result.Value))
                : Results.Problem(result.Error!.Message);
        });

        admin.MapPost("/workspaces/{workspaceId:guid}/members", async (Guid workspaceId, WorkspaceMemberRequest request, TenantContext tenant, [FromServices] IEnterpriseRepository repo) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId)) return Results.BadRequest("Invalid org context");
            // Ownership is checked by loading all of the org's workspaces and searching for the
            // id, so a workspace in another org gets the same 404 as one that does not exist.
            var owned = await repo.GetWorkspacesAsync(orgId);
            if (!owned.IsSuccess) return Results.Problem(owned.Error!.Message);
            if (!owned.Value!.Any(w => w.Id == workspaceId)) return Results.NotFound();
            var result = await repo.AddWorkspaceMemberAsync(workspaceId, request.UserId);
            return result.IsSuccess ? Results.NoContent() : Results.Problem(result.Error!.Message);
        });

        // Uses the same org-ownership guard as the members route before linking the interface.
        admin.MapPost("/workspaces/{workspaceId:guid}/interfaces", async (Guid workspaceId, WorkspaceInterfaceRequest request, TenantContext tenant, [FromServices] IEnterpriseRepository repo) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId)) return Results.BadRequest("Invalid org context");
            var owned = await repo.GetWorkspacesAsync(orgId);
            if (!owned.IsSuccess) return Results.Problem(owned.Error!.Message);
            if (!owned.Value!.Any(w => w.Id == workspaceId)) return Results.NotFound();
            var result = await repo.AddWorkspaceInterfaceAsync(workspaceId, request.InterfaceId);
            return result.IsSuccess ? Results.NoContent() : Results.Problem(result.Error!.Message);
        });

        // SLA
        admin.MapGet("/sla/{interfaceId:guid}", async (Guid interfaceId, TenantContext tenant, [FromServices] ISlaService sla) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId)) return Results.BadRequest("Invalid org context");
            // The definition is looked up by interface id alone and its OrgId is compared
            // afterwards, so a service failure and another org's definition both yield 404 rather
            // than a problem response.
            var result = await sla.GetDefinitionAsync(interfaceId);
            return result.IsSuccess && result.Value!.OrgId == orgId
                ? Results.Ok(SlaDefinitionResponse.From(result.Value!))
                : Results.NotFound();
        });

        admin.MapPost("/sla", async (CreateSlaRequest request, TenantContext tenant, [FromServices] ISlaService sla) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId) || !Guid.TryParse(tenant.UserId, out var userId))
                return Results.BadRequest("Invalid auth context");
            // OrgId comes from the caller's context, not the request body.
            var definition = new SlaDefinition
            {
                Id = Guid.NewGuid(), InterfaceId = request.InterfaceId, OrgId = orgId,
                UptimeTargetPercent = request.UptimeTargetPercent, MaxErrorRatePercent = request.MaxErrorRatePercent,
                MinMessagesPerHour = request.MinMessagesPerHour, MaxProcessingMs = request.MaxProcessingMs,
                CreatedBy = userId, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
            };
            var result = await sla.CreateDefinitionAsync(definition);
            // The Location is built from the interface id, not the new definition's Id, so it
            // points at GET /sla/{interfaceId}.
            return result.IsSuccess
                ? Results.Created($"/api/loft/admin/sla/{request.InterfaceId}", SlaDefinitionResponse.From(result.Value!))
                : Results.Problem(result.Error!.Message);
        });

        admin.MapGet("/sla/{interfaceId:guid}/report", async (Guid interfaceId, DateTime? from, DateTime? to, TenantContext tenant, [FromServices] ISlaService sla) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId)) return Results.BadRequest("Invalid org context");
            var definition = await sla.GetDefinitionAsync(interfaceId);
            if (!definition.IsSuccess || definition.Value!.OrgId != orgId) return Results.NotFound();
            // Missing bounds default to a window ending now; for example, with neither given on a
            // call at noon, the report covers noon 30 days earlier through noon today, and with
            // only from given, to is now.
            var fromDate = from ?? DateTime.UtcNow.AddDays(-30);
            var toDate = to ?? DateTime.UtcNow;
            var result = await sla.CalculateReportAsync(interfaceId, fromDate, toDate);
            return result.IsSuccess
                ? Results.Ok(SlaReportResponse.MapFrom(result.Value!))
                : Results.Problem(result.Error!.Message);
        });

        // Returns the admin sub-group so the caller can chain further configuration onto it.
        return admin;
    }
}
