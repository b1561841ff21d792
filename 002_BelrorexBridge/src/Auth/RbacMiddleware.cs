/*
 * Sets TenantContext.Role from the role that IRbacService resolves for the caller's user and org,
 * then continues the pipeline. It relies on TenantContext already holding UserId and OrgId, so it
 * must run after they are populated.
 */
using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Auth;

public class RbacMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<RbacMiddleware> _logger;

    public RbacMiddleware(RequestDelegate next, ILogger<RbacMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context, TenantContext tenantContext)
    {
        // Skip RBAC resolution when no IRbacService is registered
        var rbacService = context.RequestServices.GetService<IRbacService>();
        // Is skipped when no service is registered, the caller is unauthenticated, or either ID is
        // not a GUID; Role then stays null.
        if (rbacService is not null && tenantContext.IsAuthenticated && tenantContext.UserId is not null && tenantContext.OrgId is not null &&
            Guid.TryParse(tenantContext.UserId, out var userId) &&
            Guid.TryParse(tenantContext.OrgId, out var orgId))
        {
            try
            {
                var role = await rbacService.GetEffectiveRoleAsync(userId, orgId, cancellationToken: context.RequestAborted);
                tenantContext.Role = role;
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the request continues with Role unset, and
                // role checks fail.
                _logger.LogWarning(ex, "Failed to resolve RBAC role for user {UserId} in org {OrgId}", tenantContext.UserId, tenantContext.OrgId);
            }
        }

        await _next(context);
    }
}
