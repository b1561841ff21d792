/*
 * Exposes an admin-only audit log under /loft/audit with two routes: a paged query and a file
 * export, both scoped to the caller's organisation. Each handler first parses the tenant's OrgId
 * string as a Guid and answers 400 if that fails. It then hands the request to IAuditService and
 * turns the result object into either a success payload or a problem response carrying the error
 * message.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Endpoints;

public static class AuditEndpoints
{
    public static RouteGroupBuilder MapAuditEndpoints(this RouteGroupBuilder group)
    {
        // Both routes in this sub-group inherit the LoftAdmin authorization policy, so callers
        // without it never reach the handlers below.
        var audit = group.MapGroup("/loft/audit").RequireAuthorization("LoftAdmin");

        audit.MapGet("/", async (
            TenantContext tenant,
            [FromServices] IAuditService auditService,
            string? action = null,
            string? resourceType = null,
            DateTime? from = null,
            DateTime? to = null,
            int? limit = null,
            int? offset = null) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId))
                return Results.BadRequest("Invalid org context");

            // Omitted paging falls back to the first 100 entries. For example, a request with only
            // offset=200 reads up to 100 entries starting at position 200.
            var query = new AuditLogQuery
            {
                OrgId = orgId,
                Action = action,
                ResourceType = resourceType,
                From = from,
                To = to,
                Limit = limit ?? 100,
                Offset = offset ?? 0
            };

            var result = await auditService.QueryAsync(query);
            // On success each entry is projected through AuditLogResponse.From. A failure exposes
            // only the error's message.
            return result.IsSuccess
                ? Results.Ok(result.Value.Select(AuditLogResponse.From))
                : Results.Problem(result.Error.Message);
        });

        audit.MapGet("/export", async (
            TenantContext tenant,
            [FromServices] IAuditService auditService,
            string? format = null,
            DateTime? from = null,
            DateTime? to = null) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var orgId))
                return Results.BadRequest("Invalid org context");

            // A missing format defaults to csv, and the same string is passed to the service and
            // reused as the file extension.
            var fmt = format ?? "csv";
            var result = await auditService.ExportAsync(orgId, fmt, from, to);
            if (!result.IsSuccess)
                return Results.Problem(result.Error.Message);

            // Only the exact string "json" gets application/json. Every other value, including the
            // csv default, is labelled text/csv.
            var contentType = fmt == "json" ? "application/json" : "text/csv";
            // The name is the current UTC day as yyyyMMdd plus the format as extension, e.g.
            // audit-export-<day>.csv.
            var fileName = $"audit-export-{DateTime.UtcNow:yyyyMMdd}.{fmt}";

            return Results.File(
                System.Text.Encoding.UTF8.GetBytes(result.Value),
                contentType,
                fileName);
        });

        return audit;
    }
}
