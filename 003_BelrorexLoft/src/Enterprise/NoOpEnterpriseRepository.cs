/*
 * Stands in for the enterprise repository when no PostgreSQL database is configured, answering
 * every repository call with a failed Core.Result that carries the same fixed message. No call
 * touches a database, reads its arguments or observes its cancellation token. Each returns an
 * already completed task, so callers must check the result's failure state rather than expect an
 * exception. Two helpers supply the failures: one shared non-generic instance for operations that
 * return no value, and a generic factory for operations that return data.
 */
namespace Belrorex.Loft.Enterprise;

/// <summary>
/// No-op implementation of IEnterpriseRepository.
/// Returns failure results when PostgreSQL is not configured,
/// allowing the server to start without an enterprise database.
/// </summary>
public class NoOpEnterpriseRepository : IEnterpriseRepository
{
    /// <summary>
    /// Created once and handed back by every non-generic method, so callers of
    /// DeleteRoleAssignmentAsync, InsertAuditLogAsync, the workspace updates and the SSO writes all
    /// receive this same object.
    /// </summary>
    private static readonly Core.Result _notConfigured =
        Core.Result.Failure("Enterprise features require PostgreSQL configuration");

    /// <summary>
    /// A single static field cannot hold a generic result because each T is a distinct type, so
    /// this builds a new failure on every call; its message text has to be kept in step with
    /// _notConfigured by hand.
    /// </summary>
    private static Core.Result<T> NotConfigured<T>() =>
        Core.Result<T>.Failure("Enterprise features require PostgreSQL configuration");

    // Role Assignments
    public Task<Core.Result<RoleAssignment>> CreateRoleAssignmentAsync(RoleAssignment assignment, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<RoleAssignment>());

    /// <summary>
    /// Yields a failure rather than an empty list, so a caller must check the failure state to tell
    /// "no assignments" apart from "not configured".
    /// </summary>
    public Task<Core.Result<IReadOnlyList<RoleAssignment>>> GetRoleAssignmentsAsync(Guid userId, Guid orgId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<IReadOnlyList<RoleAssignment>>());

    public Task<Core.Result<IReadOnlyList<RoleAssignment>>> GetOrgRoleAssignmentsAsync(Guid orgId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<IReadOnlyList<RoleAssignment>>());

    public Task<Core.Result> DeleteRoleAssignmentAsync(Guid userId, Guid orgId, Guid? scopeInterfaceId, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    // Audit Log
    public Task<Core.Result> InsertAuditLogAsync(AuditLogEntry entry, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    /// <summary>
    /// The filters and paging in the AuditLogQuery are not examined; the result is the same failure
    /// whatever their values.
    /// </summary>
    public Task<Core.Result<IReadOnlyList<AuditLogEntry>>> QueryAuditLogAsync(AuditLogQuery query, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<IReadOnlyList<AuditLogEntry>>());

    // Workspaces
    public Task<Core.Result<Workspace>> CreateWorkspaceAsync(Workspace workspace, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<Workspace>());

    public Task<Core.Result<IReadOnlyList<Workspace>>> GetWorkspacesAsync(Guid orgId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<IReadOnlyList<Workspace>>());

    /// <summary>
    /// Returns a failure, not a null workspace, for any workspaceId, Guid.Empty included.
    /// </summary>
    public Task<Core.Result<Workspace>> GetWorkspaceAsync(Guid workspaceId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<Workspace>());

    /// <summary>
    /// A null name or description makes no difference here; the call fails the same way for any
    /// input.
    /// </summary>
    public Task<Core.Result> UpdateWorkspaceAsync(Guid workspaceId, string? name, string? description, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    public Task<Core.Result> DeleteWorkspaceAsync(Guid workspaceId, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    public Task<Core.Result> AddWorkspaceMemberAsync(Guid workspaceId, Guid userId, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    public Task<Core.Result> RemoveWorkspaceMemberAsync(Guid workspaceId, Guid userId, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    public Task<Core.Result> AddWorkspaceInterfaceAsync(Guid workspaceId, Guid interfaceId, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    public Task<Core.Result> RemoveWorkspaceInterfaceAsync(Guid workspaceId, Guid interfaceId, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    public Task<Core.Result<IReadOnlyList<Guid>>> GetWorkspaceInterfaceIdsAsync(Guid workspaceId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<IReadOnlyList<Guid>>());

    public Task<Core.Result<IReadOnlyList<Guid>>> GetUserWorkspaceIdsAsync(Guid userId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<IReadOnlyList<Guid>>());

    // SLA
    public Task<Core.Result<SlaDefinition>> CreateSlaDefinitionAsync(SlaDefinition definition, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<SlaDefinition>());

    public Task<Core.Result<SlaDefinition>> GetSlaDefinitionAsync(Guid interfaceId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<SlaDefinition>());

    public Task<Core.Result> UpdateSlaDefinitionAsync(SlaDefinition definition, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    public Task<Core.Result> RecordSlaBreachAsync(SlaBreach breach, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    /// <summary>
    /// The from and to bounds are not checked, so even a to earlier than from yields the
    /// not-configured failure rather than an empty list.
    /// </summary>
    public Task<Core.Result<IReadOnlyList<SlaBreach>>> GetSlaBreachesAsync(Guid interfaceId, DateTime? from, DateTime? to, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<IReadOnlyList<SlaBreach>>());

    public Task<Core.Result<IReadOnlyList<SlaDefinition>>> GetSlaDefinitionsByOrgAsync(Guid orgId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<IReadOnlyList<SlaDefinition>>());

    // SSO
    public Task<Core.Result> UpsertSsoProviderAsync(SsoProviderConfig config, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);

    public Task<Core.Result<IReadOnlyList<SsoProviderConfig>>> GetSsoProvidersAsync(Guid orgId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured<IReadOnlyList<SsoProviderConfig>>());

    /// <summary>
    /// providerType is neither read nor validated; every value, including an empty string, produces
    /// the shared failure.
    /// </summary>
    public Task<Core.Result> DeleteSsoProviderAsync(Guid orgId, string providerType, CancellationToken ct = default)
        => Task.FromResult(_notConfigured);
}
