using Belrorex.Core;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// RBAC service for evaluating and managing Loft role-based access control.
/// </summary>
public interface IRbacService
{
    /// <summary>
    /// Resolve the effective role for a user within an organization.
    /// Checks interface-scoped assignment first, then org-level, then returns null.
    /// </summary>
    Task<LoftRole?> GetEffectiveRoleAsync(Guid userId, Guid orgId, Guid? interfaceId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check whether a user has at least the required role in an organization.
    /// </summary>
    Task<bool> HasPermissionAsync(Guid userId, Guid orgId, LoftRole requiredRole, Guid? interfaceId = null, CancellationToken ct = default);

    /// <summary>
    /// Assign a role to a user within an organization.
    /// </summary>
    Task<Result<RoleAssignment>> AssignRoleAsync(Guid userId, Guid orgId, LoftRole role, Guid? scopeInterfaceId, Guid assignedBy, CancellationToken ct = default);

    /// <summary>
    /// Revoke a role assignment for a user within an organization.
    /// </summary>
    Task<Result> RevokeRoleAsync(Guid userId, Guid orgId, Guid? scopeInterfaceId = null, CancellationToken ct = default);

    /// <summary>
    /// Get all active role assignments for an organization.
    /// </summary>
    Task<Result<IReadOnlyList<RoleAssignment>>> GetOrgRolesAsync(Guid orgId, CancellationToken ct = default);
}
