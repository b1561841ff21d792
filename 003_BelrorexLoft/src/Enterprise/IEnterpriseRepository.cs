using Belrorex.Core;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Repository interface for enterprise admin plane persistence operations.
/// Covers RBAC assignments, audit log, workspaces, and SLA tracking.
/// </summary>
public interface IEnterpriseRepository
{
    // --- RBAC ---

    /// <summary>
    /// Create a role assignment for a user within an org.
    /// </summary>
    Task<Result<RoleAssignment>> CreateRoleAssignmentAsync(RoleAssignment assignment, CancellationToken ct = default);

    /// <summary>
    /// Get all active role assignments for a user in an org.
    /// </summary>
    Task<Result<IReadOnlyList<RoleAssignment>>> GetRoleAssignmentsAsync(Guid userId, Guid orgId, CancellationToken ct = default);

    /// <summary>
    /// Get all role assignments for an org.
    /// </summary>
    Task<Result<IReadOnlyList<RoleAssignment>>> GetOrgRoleAssignmentsAsync(Guid orgId, CancellationToken ct = default);

    /// <summary>
    /// Delete a role assignment.
    /// </summary>
    Task<Result> DeleteRoleAssignmentAsync(Guid userId, Guid orgId, Guid? scopeInterfaceId, CancellationToken ct = default);

    // --- Audit ---

    /// <summary>
    /// Append an audit log entry.
    /// </summary>
    Task<Result> InsertAuditLogAsync(AuditLogEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Query audit log entries with filtering and pagination.
    /// </summary>
    Task<Result<IReadOnlyList<AuditLogEntry>>> QueryAuditLogAsync(AuditLogQuery query, CancellationToken ct = default);

    // --- Workspaces ---

    /// <summary>
    /// Create a new workspace.
    /// </summary>
    Task<Result<Workspace>> CreateWorkspaceAsync(Workspace workspace, CancellationToken ct = default);

    /// <summary>
    /// Get all workspaces for an org.
    /// </summary>
    Task<Result<IReadOnlyList<Workspace>>> GetWorkspacesAsync(Guid orgId, CancellationToken ct = default);

    /// <summary>
    /// Get a workspace by ID.
    /// </summary>
    Task<Result<Workspace>> GetWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);

    /// <summary>
    /// Update a workspace name and description.
    /// </summary>
    Task<Result> UpdateWorkspaceAsync(Guid workspaceId, string name, string? description, CancellationToken ct = default);

    /// <summary>
    /// Delete a workspace and its membership/interface associations.
    /// </summary>
    Task<Result> DeleteWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);

    /// <summary>
    /// Add a member to a workspace.
    /// </summary>
    Task<Result> AddWorkspaceMemberAsync(Guid workspaceId, Guid userId, CancellationToken ct = default);

    /// <summary>
    /// Remove a member from a workspace.
    /// </summary>
    Task<Result> RemoveWorkspaceMemberAsync(Guid workspaceId, Guid userId, CancellationToken ct = default);

    /// <summary>
    /// Add an interface to a workspace.
    /// </summary>
    Task<Result> AddWorkspaceInterfaceAsync(Guid workspaceId, Guid interfaceId, CancellationToken ct = default);

    /// <summary>
    /// Remove an interface from a workspace.
    /// </summary>
    Task<Result> RemoveWorkspaceInterfaceAsync(Guid workspaceId, Guid interfaceId, CancellationToken ct = default);

    /// <summary>
    /// Get interface IDs belonging to a workspace.
    /// </summary>
    Task<Result<IReadOnlyList<Guid>>> GetWorkspaceInterfaceIdsAsync(Guid workspaceId, CancellationToken ct = default);

    /// <summary>
    /// Get workspace IDs that a user belongs to.
    /// </summary>
    Task<Result<IReadOnlyList<Guid>>> GetUserWorkspaceIdsAsync(Guid userId, CancellationToken ct = default);

    // --- SLA ---

    /// <summary>
    /// Create an SLA definition for an interface.
    /// </summary>
    Task<Result<SlaDefinition>> CreateSlaDefinitionAsync(SlaDefinition definition, CancellationToken ct = default);

    /// <summary>
    /// Get an SLA definition for an interface.
    /// </summary>
    Task<Result<SlaDefinition?>> GetSlaDefinitionAsync(Guid interfaceId, CancellationToken ct = default);

    /// <summary>
    /// Update an SLA definition.
    /// </summary>
    Task<Result> UpdateSlaDefinitionAsync(SlaDefinition definition, CancellationToken ct = default);

    /// <summary>
    /// Record an SLA breach.
    /// </summary>
    Task<Result> RecordSlaBreachAsync(SlaBreach breach, CancellationToken ct = default);

    /// <summary>
    /// Query SLA breaches for an interface.
    /// </summary>
    Task<Result<IReadOnlyList<SlaBreach>>> GetSlaBreachesAsync(Guid interfaceId, DateTime? from, DateTime? to, CancellationToken ct = default);

    /// <summary>
    /// Get SLA definitions for an org.
    /// </summary>
    Task<Result<IReadOnlyList<SlaDefinition>>> GetSlaDefinitionsByOrgAsync(Guid orgId, CancellationToken ct = default);

    // --- SSO ---

    /// <summary>
    /// Create or update an SSO provider configuration for an org.
    /// </summary>
    Task<Result> UpsertSsoProviderAsync(SsoProviderConfig config, CancellationToken ct = default);

    /// <summary>
    /// Get SSO provider configurations for an org.
    /// </summary>
    Task<Result<IReadOnlyList<SsoProviderConfig>>> GetSsoProvidersAsync(Guid orgId, CancellationToken ct = default);

    /// <summary>
    /// Delete an SSO provider configuration for an org.
    /// </summary>
    Task<Result> DeleteSsoProviderAsync(Guid orgId, string providerType, CancellationToken ct = default);
}
