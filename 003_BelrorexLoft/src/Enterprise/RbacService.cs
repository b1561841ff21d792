using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Evaluates and manages Loft roles from the role assignments the enterprise repository holds.
/// A user holds at most one assignment per org and scope: assigning again replaces it.
/// </summary>
public sealed class RbacService : IRbacService
{
    private readonly IEnterpriseRepository _repository;
    private readonly ILogger<RbacService> _logger;

    public RbacService(IEnterpriseRepository repository, ILogger<RbacService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// An assignment scoped to the interface wins over the org-wide one. A failed lookup is logged
    /// and gives no role.
    /// </summary>
    public async Task<LoftRole?> GetEffectiveRoleAsync(Guid userId, Guid orgId, Guid? interfaceId = null, CancellationToken cancellationToken = default)
    {
        var assignments = await _repository.GetRoleAssignmentsAsync(userId, orgId, cancellationToken);
        if (assignments.IsFailure)
        {
            _logger.LogWarning("Role lookup failed for user {UserId} in org {OrgId}: {Error}", userId, orgId, assignments.Error);
            return null;
        }

        if (interfaceId.HasValue)
        {
            var scoped = assignments.Value.FirstOrDefault(a => a.ScopeInterfaceId == interfaceId);
            if (scoped is not null)
                return scoped.Role;
        }

        return assignments.Value.FirstOrDefault(a => a.ScopeInterfaceId is null)?.Role;
    }

    /// <summary>
    /// Roles are ordered by privilege, so a higher role includes every lower one.
    /// </summary>
    public async Task<bool> HasPermissionAsync(Guid userId, Guid orgId, LoftRole requiredRole, Guid? interfaceId = null, CancellationToken ct = default)
    {
        var role = await GetEffectiveRoleAsync(userId, orgId, interfaceId, ct);
        return role.HasValue && role.Value >= requiredRole;
    }

    public async Task<Result<RoleAssignment>> AssignRoleAsync(Guid userId, Guid orgId, LoftRole role, Guid? scopeInterfaceId, Guid assignedBy, CancellationToken ct = default)
    {
        var removed = await _repository.DeleteRoleAssignmentAsync(userId, orgId, scopeInterfaceId, ct);
        if (removed.IsFailure)
            return Result<RoleAssignment>.Failure(removed.Error);

        var now = DateTime.UtcNow;
        return await _repository.CreateRoleAssignmentAsync(new RoleAssignment
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            OrgId = orgId,
            Role = role,
            ScopeInterfaceId = scopeInterfaceId,
            AssignedBy = assignedBy,
            CreatedAt = now,
            UpdatedAt = now,
        }, ct);
    }

    public Task<Result> RevokeRoleAsync(Guid userId, Guid orgId, Guid? scopeInterfaceId = null, CancellationToken ct = default)
        => _repository.DeleteRoleAssignmentAsync(userId, orgId, scopeInterfaceId, ct);

    public Task<Result<IReadOnlyList<RoleAssignment>>> GetOrgRolesAsync(Guid orgId, CancellationToken ct = default)
        => _repository.GetOrgRoleAssignmentsAsync(orgId, ct);
}
