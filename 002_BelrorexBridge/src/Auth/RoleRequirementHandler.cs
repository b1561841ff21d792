/*
 * Grants an authorization requirement when the request's TenantContext.Role is at or above a
 * minimum LoftRole, comparing by enum order.
 */
using Microsoft.AspNetCore.Authorization;
using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Auth;

public class RoleRequirement : IAuthorizationRequirement
{
    public LoftRole MinimumRole { get; }
    public RoleRequirement(LoftRole minimumRole) => MinimumRole = minimumRole;
}

public class RoleRequirementHandler : AuthorizationHandler<RoleRequirement>
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public RoleRequirementHandler(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        RoleRequirement requirement)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext is null)
        {
            // Without an HttpContext the requirement is left unmet.
            return Task.CompletedTask;
        }

        var tenantContext = httpContext.RequestServices.GetService<TenantContext>();
        // A null role or a missing TenantContext never succeeds. Not calling Fail still lets
        // another handler satisfy the requirement.
        if (tenantContext?.Role is { } role && role >= requirement.MinimumRole)
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
