/*
 * Writes an audit record after each POST, PUT, PATCH or DELETE request has run, using the tenant
 * identity resolved for that request. An entry is built only when the tenant is authenticated,
 * both IDs parse as GUIDs and an IAuditService is registered; otherwise the request passes through
 * with no record. Resource type and ID are taken from the path's segments, with the first
 * GUID-shaped segment treated as the ID.
 */
using System.Text.Json;
using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// HTTP middleware that records an audit log entry on every mutating API request (POST/PUT/PATCH/DELETE).
/// Reads IAuditService from the request scope and logs resource type, IDs, and outcome.
/// </summary>
public class AuditMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<AuditMiddleware> _logger;

    /// <summary>
    /// Method names match regardless of case, so "post" is audited too.
    /// </summary>
    private static readonly HashSet<string> AuditedMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "POST", "PUT", "PATCH", "DELETE"
    };

    public AuditMiddleware(RequestDelegate next, ILogger<AuditMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// TenantContext is a method parameter, so it is resolved from the current request's scope on
    /// each call rather than held by the middleware.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, TenantContext tenantContext)
    {
        // Running the rest of the pipeline first lets the entry record the final status code; if
        // that call throws, no entry is written.
        await _next(context);

        if (!AuditedMethods.Contains(context.Request.Method))
            return;

        if (!tenantContext.IsAuthenticated || tenantContext.UserId == null || tenantContext.OrgId == null)
            return;

        // IDs that are not GUIDs skip auditing instead of failing the request.
        if (!Guid.TryParse(tenantContext.UserId, out var userId) ||
            !Guid.TryParse(tenantContext.OrgId, out var orgId))
            return;

        var auditService = context.RequestServices.GetService<IAuditService>();
        if (auditService == null)
            return;

        try
        {
            var path = context.Request.Path.Value ?? "";
            var entry = new AuditLogEntry
            {
                Id = Guid.NewGuid(),
                OrgId = orgId,
                UserId = userId,
                Action = $"{context.Request.Method} {path}",
                ActionType = context.Request.Method,
                ResourceType = ExtractResourceType(path),
                ResourceId = ExtractResourceId(path),
                Details = new Dictionary<string, object>
                {
                    ["statusCode"] = context.Response.StatusCode,
                    ["method"] = context.Request.Method,
                    ["path"] = path,
                },
                IpAddress = context.Connection.RemoteIpAddress?.ToString(),
                UserAgent = context.Request.Headers.UserAgent.ToString(),
                CreatedAt = DateTime.UtcNow
            };

            await auditService.LogAsync(entry);
        }
        catch (Exception ex)
        {
            // Audit failures are only logged, because the response has already been produced.
            _logger.LogWarning(ex, "Failed to create audit log entry for {Method} {Path}",
                context.Request.Method, context.Request.Path);
        }
    }

    /// <summary>
    /// Paths with fewer than three non-empty segments give "unknown". The segment before the
    /// first GUID names the collection, else the last one: /api/v1/pipelines and
    /// /api/v1/pipelines/{id}/run both give "pipelines".
    /// </summary>
    private static string ExtractResourceType(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 3)
            return "unknown";

        // A GUID as the very first segment gives index 0, which falls through to the last segment:
        // /{guid}/a/b gives "b".
        var idIndex = Array.FindIndex(segments, segment => Guid.TryParse(segment, out _));
        return idIndex > 0 ? segments[idIndex - 1] : segments[^1];
    }

    private static string? ExtractResourceId(string path)
    {
        // Returns the first GUID-shaped segment, or null when there is none, as for
        // /api/v1/pipelines.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            if (Guid.TryParse(segment, out _))
                return segment;
        }
        return null;
    }
}
