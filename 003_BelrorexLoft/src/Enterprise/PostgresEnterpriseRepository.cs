/*
 * Stores and reads enterprise records in PostgreSQL through Npgsql: role assignments, audit log
 * entries, workspaces with their member and interface links, SLA definitions and breaches, and SSO
 * provider settings. Every public method opens its own pooled connection from the shared
 * NpgsqlDataSource, runs parameterized SQL, and disposes the command, reader and connection before
 * returning, so no connection or transaction spans two calls. PostgresEnterpriseRowMapper turns
 * result rows into domain records. The two filtered queries get their SQL and parameters from
 * PostgresEnterpriseQueryBuilder. An exception inside a method's try block is logged and returned
 * as a failed Result carrying the exception message instead of being thrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Npgsql;
using Belrorex.Core;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Provides PostgreSQL-backed operations for enterprise features including role management,
/// audit logging, workspaces, SLA definitions, and SSO provider configuration.
/// </summary>
public sealed class PostgresEnterpriseRepository : IEnterpriseRepository
{
    /// <summary>
    /// Source of pooled connections; each method opens and disposes its own connection from it, so
    /// the repository holds no open connection between calls.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;
    /// <summary>
    /// Receives one error entry per failed call, logged together with the exception before the
    /// failure Result is built.
    /// </summary>
    private readonly ILogger<PostgresEnterpriseRepository> _logger;
    /// <summary>
    /// Shared by InsertAuditLogAsync and RecordSlaBreachAsync so Details objects reach the jsonb
    /// columns with camelCase property names, for example a property ErrorCount is written as
    /// "errorCount".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Initializes a new instance of the <see cref="PostgresEnterpriseRepository"/> class.
    /// </summary>
    /// <param name="dataSource">The Npgsql data source for database connections.</param>
    /// <param name="logger">The logger instance.</param>
    public PostgresEnterpriseRepository(NpgsqlDataSource dataSource, ILogger<PostgresEnterpriseRepository> logger)
    {
        // Both dependencies are stored as given, with no null check here.
        _dataSource = dataSource;
        _logger = logger;
    }

    // -- Roles --

    public async Task<Result<RoleAssignment>> CreateRoleAssignmentAsync(RoleAssignment assignment, CancellationToken ct = default)
    {
        // Inserts one role assignment and returns the stored row read back through RETURNING, so
        // the caller gets the values actually written rather than its own input object.
        // Cancellation through ct also lands in the catch block, so a cancelled call yields a
        // failed Result, not an OperationCanceledException.
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO role_assignments (id, user_id, org_id, role, scope_interface_id, assigned_by, created_at, updated_at)
VALUES (@id, @userId, @orgId, @role, @scopeInterfaceId, @assignedBy, @createdAt, @updatedAt)
RETURNING id, user_id, org_id, role, scope_interface_id, assigned_by, created_at, updated_at",
                conn);
            // An empty Guid is treated as unset and replaced by a fresh one; any other id is
            // stored as given.
            cmd.Parameters.AddWithValue("id", assignment.Id == Guid.Empty ? Guid.NewGuid() : assignment.Id);
            cmd.Parameters.AddWithValue("userId", assignment.UserId);
            cmd.Parameters.AddWithValue("orgId", assignment.OrgId);
            // The role is written in the string form RoleToString returns, and reads turn it back
            // into a role through MapRoleAssignment.
            cmd.Parameters.AddWithValue("role", PostgresEnterpriseRowMapper.RoleToString(assignment.Role));
            // The (object?) cast gives the null-coalescing operator a common type, so a missing
            // scope is sent as DBNull.Value, which Npgsql writes as SQL NULL.
            cmd.Parameters.AddWithValue("scopeInterfaceId", (object?)assignment.ScopeInterfaceId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("assignedBy", (object?)assignment.AssignedBy ?? DBNull.Value);
            // A default DateTime is replaced with the current UTC time; created_at and updated_at
            // each call DateTime.UtcNow separately, so a new row can get two stamps a few ticks
            // apart rather than one shared value.
            cmd.Parameters.AddWithValue("createdAt", assignment.CreatedAt == default ? DateTime.UtcNow : assignment.CreatedAt);
            cmd.Parameters.AddWithValue("updatedAt", assignment.UpdatedAt == default ? DateTime.UtcNow : assignment.UpdatedAt);

            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                // A successful insert with RETURNING yields exactly one row, so the first row is
                // read and mapped directly.
                await reader.ReadAsync(ct);
                return Result<RoleAssignment>.Success(PostgresEnterpriseRowMapper.MapRoleAssignment(reader));
            }
        }
        catch (Exception ex)
        {
            // User and org ids go to the log as structured properties, while the failure text
            // returned to the caller includes the raw exception message.
            _logger.LogError(ex, "Failed to create role assignment for user {UserId} in org {OrgId}", assignment.UserId, assignment.OrgId);
            return Result<RoleAssignment>.Failure($"Failed to create role assignment: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns every assignment for one user in one org across all scopes, including rows whose
    /// scope_interface_id is NULL; no ORDER BY is given, so row order is whatever PostgreSQL
    /// returns.
    /// </summary>
    public async Task<Result<IReadOnlyList<RoleAssignment>>> GetRoleAssignmentsAsync(Guid userId, Guid orgId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"SELECT id, user_id, org_id, role, scope_interface_id, assigned_by, created_at, updated_at
FROM role_assignments
WHERE user_id = @userId AND org_id = @orgId",
                conn);
            cmd.Parameters.AddWithValue("userId", userId);
            cmd.Parameters.AddWithValue("orgId", orgId);

            // When the user has no assignments in the org the result is an empty list wrapped in
            // Success, not a failure.
            var results = new List<RoleAssignment>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                    results.Add(PostgresEnterpriseRowMapper.MapRoleAssignment(reader));
            }
            return Result<IReadOnlyList<RoleAssignment>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get role assignments for user {UserId}", userId);
            return Result<IReadOnlyList<RoleAssignment>>.Failure($"Failed to get role assignments: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists the assignments of every user in the org, oldest created_at first; rows with equal
    /// created_at have no fixed order among themselves.
    /// </summary>
    public async Task<Result<IReadOnlyList<RoleAssignment>>> GetOrgRoleAssignmentsAsync(Guid orgId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"SELECT id, user_id, org_id, role, scope_interface_id, assigned_by, created_at, updated_at
FROM role_assignments
WHERE org_id = @orgId
ORDER BY created_at",
                conn);
            cmd.Parameters.AddWithValue("orgId", orgId);

            var results = new List<RoleAssignment>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                    results.Add(PostgresEnterpriseRowMapper.MapRoleAssignment(reader));
            }
            return Result<IReadOnlyList<RoleAssignment>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get role assignments for org {OrgId}", orgId);
            return Result<IReadOnlyList<RoleAssignment>>.Failure($"Failed to get org roles: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes a user's assignments in an org at exactly one scope; a null scope targets only rows
    /// whose scope_interface_id is NULL and leaves interface-scoped rows alone.
    /// </summary>
    public async Task<Result> DeleteRoleAssignmentAsync(Guid userId, Guid orgId, Guid? scopeInterfaceId, CancellationToken ct = default)
    {
        // Two SQL texts are needed because comparing with = NULL never matches in SQL; for example
        // a null scopeInterfaceId selects the IS NULL form with two parameters, while a value
        // selects the equality form with three.
        var sql = scopeInterfaceId.HasValue
            ? "DELETE FROM role_assignments WHERE user_id = @userId AND org_id = @orgId AND scope_interface_id = @scopeInterfaceId"
            : "DELETE FROM role_assignments WHERE user_id = @userId AND org_id = @orgId AND scope_interface_id IS NULL";
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("userId", userId);
            cmd.Parameters.AddWithValue("orgId", orgId);
            // The third parameter is added only for the equality form, so the parameter set always
            // matches the placeholders of the SQL chosen above.
            if (scopeInterfaceId.HasValue) cmd.Parameters.AddWithValue("scopeInterfaceId", scopeInterfaceId.Value);
            // The affected row count is ignored: deleting an assignment that does not exist still
            // returns Success, and if several rows share the same user, org and scope, all of them
            // are removed.
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete role assignment for user {UserId}", userId);
            return Result.Failure($"Failed to delete role assignment: {ex.Message}");
        }
    }

    // -- Audit --

    public async Task<Result> InsertAuditLogAsync(AuditLogEntry entry, CancellationToken ct = default)
    {
        // Inserts one audit row and returns no data; the id and created_at defaults follow the
        // same rules as role assignments.
        try
        {
            // Details are serialized before the connection is opened, so a serialization error is
            // caught below without touching the database; a null Details stays null and becomes
            // SQL NULL.
            var detailsJson = entry.Details is not null
                ? JsonSerializer.Serialize(entry.Details, JsonOptions)
                : null;
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // The @details::jsonb cast makes PostgreSQL parse the text parameter as JSON for the
            // jsonb column; a NULL parameter cast to jsonb remains NULL.
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO audit_log (id, org_id, user_id, action, resource_type, resource_id, details, ip_address, user_agent, created_at)
VALUES (@id, @orgId, @userId, @action, @resourceType, @resourceId, @details::jsonb, @ipAddress, @userAgent, @createdAt)",
                conn);
            cmd.Parameters.AddWithValue("id", entry.Id == Guid.Empty ? Guid.NewGuid() : entry.Id);
            cmd.Parameters.AddWithValue("orgId", entry.OrgId);
            cmd.Parameters.AddWithValue("userId", entry.UserId);
            cmd.Parameters.AddWithValue("action", entry.Action);
            cmd.Parameters.AddWithValue("resourceType", entry.ResourceType);
            cmd.Parameters.AddWithValue("resourceId", (object?)entry.ResourceId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("details", (object?)detailsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("ipAddress", (object?)entry.IpAddress ?? DBNull.Value);
            cmd.Parameters.AddWithValue("userAgent", (object?)entry.UserAgent ?? DBNull.Value);
            cmd.Parameters.AddWithValue("createdAt", entry.CreatedAt == default ? DateTime.UtcNow : entry.CreatedAt);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            // Only the exception is logged for this failure; no org or user id is attached.
            _logger.LogError(ex, "Failed to insert audit log entry");
            return Result.Failure($"Failed to insert audit log: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs an audit search whose SQL and parameter list come from BuildAuditLogQuery, mapping each
    /// returned row with MapAuditLogEntry; no matches give an empty list.
    /// </summary>
    public async Task<Result<IReadOnlyList<AuditLogEntry>>> QueryAuditLogAsync(AuditLogQuery query, CancellationToken ct = default)
    {
        // The query is built before the try block, so an exception thrown while building it is
        // neither caught nor logged here and reaches the caller directly.
        var (sql, parameters) = PostgresEnterpriseQueryBuilder.BuildAuditLogQuery(query);
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn);
            // AddRange takes an array, hence ToArray; the placeholders in the SQL and the
            // parameter names come from the same builder call, so they stay paired.
            cmd.Parameters.AddRange(parameters.ToArray());

            var results = new List<AuditLogEntry>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                    results.Add(PostgresEnterpriseRowMapper.MapAuditLogEntry(reader));
            }
            return Result<IReadOnlyList<AuditLogEntry>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to query audit log for org {OrgId}", query.OrgId);
            return Result<IReadOnlyList<AuditLogEntry>>.Failure($"Failed to query audit log: {ex.Message}");
        }
    }

    // -- Workspaces --

    public async Task<Result<Workspace>> CreateWorkspaceAsync(Workspace workspace, CancellationToken ct = default)
    {
        // Inserts the workspace row only; member and interface links are written separately
        // through AddWorkspaceMemberAsync and AddWorkspaceInterfaceAsync, and the returned record
        // is mapped from RETURNING without loading them.
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO workspaces (id, org_id, name, description, created_by, created_at, updated_at)
VALUES (@id, @orgId, @name, @description, @createdBy, @createdAt, @updatedAt)
RETURNING id, org_id, name, description, created_by, created_at, updated_at",
                conn);
            // Id, created_at and updated_at defaults follow the same empty-or-default rules as the
            // other inserts.
            cmd.Parameters.AddWithValue("id", workspace.Id == Guid.Empty ? Guid.NewGuid() : workspace.Id);
            cmd.Parameters.AddWithValue("orgId", workspace.OrgId);
            cmd.Parameters.AddWithValue("name", workspace.Name);
            // Description is optional and stored as NULL when absent; name and created_by are
            // passed as given.
            cmd.Parameters.AddWithValue("description", (object?)workspace.Description ?? DBNull.Value);
            cmd.Parameters.AddWithValue("createdBy", workspace.CreatedBy);
            cmd.Parameters.AddWithValue("createdAt", workspace.CreatedAt == default ? DateTime.UtcNow : workspace.CreatedAt);
            cmd.Parameters.AddWithValue("updatedAt", workspace.UpdatedAt == default ? DateTime.UtcNow : workspace.UpdatedAt);

            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                // The inserted row is read back from RETURNING, so description comes back exactly
                // as stored, NULL included.
                await reader.ReadAsync(ct);
                return Result<Workspace>.Success(PostgresEnterpriseRowMapper.MapWorkspaceRow(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create workspace {Name}", workspace.Name);
            return Result<Workspace>.Failure($"Failed to create workspace: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists an org's workspaces sorted by name; unlike GetWorkspaceAsync it runs no member or
    /// interface queries, so those lists hold only what MapWorkspaceRow sets.
    /// </summary>
    public async Task<Result<IReadOnlyList<Workspace>>> GetWorkspacesAsync(Guid orgId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"SELECT id, org_id, name, description, created_by, created_at, updated_at
FROM workspaces WHERE org_id = @orgId ORDER BY name",
                conn);
            cmd.Parameters.AddWithValue("orgId", orgId);

            var results = new List<Workspace>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                    results.Add(PostgresEnterpriseRowMapper.MapWorkspaceRow(reader));
            }
            return Result<IReadOnlyList<Workspace>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get workspaces for org {OrgId}", orgId);
            return Result<IReadOnlyList<Workspace>>.Failure($"Failed to get workspaces: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads one workspace row, then its member ids, then its interface ids, using three sequential
    /// commands on one connection, and combines them into a single record.
    /// </summary>
    public async Task<Result<Workspace>> GetWorkspaceAsync(Guid workspaceId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);

            // Get workspace
            await using var wsCmd = new NpgsqlCommand(
                @"SELECT id, org_id, name, description, created_by, created_at, updated_at
FROM workspaces WHERE id = @id",
                conn);
            wsCmd.Parameters.AddWithValue("id", workspaceId);

            // Each reader is disposed in its own block before the next command executes, because
            // an Npgsql connection allows only one open reader at a time.
            var reader = await wsCmd.ExecuteReaderAsync(ct);
            Workspace workspace;
            await using (reader)
            {
                // A missing workspace is reported as a failed Result with a not-found message, and
                // the two link queries are skipped.
                if (!await reader.ReadAsync(ct))
                    return Result<Workspace>.Failure($"Workspace {workspaceId} not found");
                workspace = PostgresEnterpriseRowMapper.MapWorkspaceRow(reader);
            }

            // Get members
            var members = new List<Guid>();
            // Member ids are read from workspace_members in database order, since no ORDER BY is
            // applied.
            await using var memberCmd = new NpgsqlCommand(
                @"SELECT user_id FROM workspace_members WHERE workspace_id = @id", conn);
            memberCmd.Parameters.AddWithValue("id", workspaceId);
            var memberReader = await memberCmd.ExecuteReaderAsync(ct);
            await using (memberReader)
            {
                // Only column 0, user_id, is read; a workspace without members gives an empty
                // list.
                while (await memberReader.ReadAsync(ct))
                    members.Add(memberReader.GetGuid(0));
            }

            // Get interfaces
            var interfaces = new List<Guid>();
            // Interface ids come from workspace_interfaces, again without ordering, the same query
            // GetWorkspaceInterfaceIdsAsync runs.
            await using var ifaceCmd = new NpgsqlCommand(
                @"SELECT interface_id FROM workspace_interfaces WHERE workspace_id = @id", conn);
            ifaceCmd.Parameters.AddWithValue("id", workspaceId);
            var ifaceReader = await ifaceCmd.ExecuteReaderAsync(ct);
            await using (ifaceReader)
            {
                while (await ifaceReader.ReadAsync(ct))
                    interfaces.Add(ifaceReader.GetGuid(0));
            }

            // The with expression copies the mapped record and replaces only MemberIds and
            // InterfaceIds with the lists just read.
            return Result<Workspace>.Success(workspace with { MemberIds = members, InterfaceIds = interfaces });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get workspace {Id}", workspaceId);
            return Result<Workspace>.Failure($"Failed to get workspace: {ex.Message}");
        }
    }

    /// <summary>
    /// Changes name and description where a non-null value is given and always moves updated_at to
    /// the database's now(), even when both arguments are null.
    /// </summary>
    public async Task<Result> UpdateWorkspaceAsync(Guid workspaceId, string? name, string? description, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // COALESCE keeps the stored value when a parameter is NULL, so passing name "Ops" and
            // description null renames the workspace and leaves its description as it was; this
            // method cannot set description back to NULL.
            await using var cmd = new NpgsqlCommand(
                @"UPDATE workspaces
SET name = COALESCE(@name, name), description = COALESCE(@description, description), updated_at = now()
WHERE id = @id",
                conn);
            cmd.Parameters.AddWithValue("id", workspaceId);
            cmd.Parameters.AddWithValue("name", (object?)name ?? DBNull.Value);
            cmd.Parameters.AddWithValue("description", (object?)description ?? DBNull.Value);
            // The row count is not checked, so an unknown workspace id still returns Success.
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update workspace {Id}", workspaceId);
            return Result.Failure($"Failed to update workspace: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes the workspace row by id and returns Success whether or not a row matched.
    /// </summary>
    public async Task<Result> DeleteWorkspaceAsync(Guid workspaceId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand("DELETE FROM workspaces WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("id", workspaceId);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete workspace {Id}", workspaceId);
            return Result.Failure($"Failed to delete workspace: {ex.Message}");
        }
    }

    /// <summary>
    /// Links a user to a workspace; ON CONFLICT DO NOTHING without a target skips any insert that
    /// would violate a unique constraint, so adding an existing member returns Success without
    /// creating a second row.
    /// </summary>
    public async Task<Result> AddWorkspaceMemberAsync(Guid workspaceId, Guid userId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO workspace_members (workspace_id, user_id) VALUES (@workspaceId, @userId) ON CONFLICT DO NOTHING",
                conn);
            cmd.Parameters.AddWithValue("workspaceId", workspaceId);
            cmd.Parameters.AddWithValue("userId", userId);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add member {UserId} to workspace {WorkspaceId}", userId, workspaceId);
            return Result.Failure($"Failed to add workspace member: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlinks a user from a workspace; removing someone who is not a member affects no rows and
    /// still returns Success.
    /// </summary>
    public async Task<Result> RemoveWorkspaceMemberAsync(Guid workspaceId, Guid userId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                "DELETE FROM workspace_members WHERE workspace_id = @wid AND user_id = @uid", conn);
            cmd.Parameters.AddWithValue("wid", workspaceId);
            cmd.Parameters.AddWithValue("uid", userId);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove member from workspace");
            return Result.Failure($"Failed to remove workspace member: {ex.Message}");
        }
    }

    /// <summary>
    /// Links an interface to a workspace with the same conflict-skipping insert as
    /// AddWorkspaceMemberAsync, so repeated calls are harmless.
    /// </summary>
    public async Task<Result> AddWorkspaceInterfaceAsync(Guid workspaceId, Guid interfaceId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                "INSERT INTO workspace_interfaces (workspace_id, interface_id) VALUES (@wid, @iid) ON CONFLICT DO NOTHING", conn);
            cmd.Parameters.AddWithValue("wid", workspaceId);
            cmd.Parameters.AddWithValue("iid", interfaceId);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add interface to workspace");
            return Result.Failure($"Failed to add workspace interface: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes one interface link; a link that does not exist is not reported as an error.
    /// </summary>
    public async Task<Result> RemoveWorkspaceInterfaceAsync(Guid workspaceId, Guid interfaceId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                "DELETE FROM workspace_interfaces WHERE workspace_id = @wid AND interface_id = @iid", conn);
            cmd.Parameters.AddWithValue("wid", workspaceId);
            cmd.Parameters.AddWithValue("iid", interfaceId);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove interface from workspace");
            return Result.Failure($"Failed to remove workspace interface: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the same interface ids GetWorkspaceAsync collects without loading the workspace row,
    /// so an unknown workspace yields an empty list rather than a not-found failure.
    /// </summary>
    public async Task<Result<IReadOnlyList<Guid>>> GetWorkspaceInterfaceIdsAsync(Guid workspaceId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                "SELECT interface_id FROM workspace_interfaces WHERE workspace_id = @wid", conn);
            cmd.Parameters.AddWithValue("wid", workspaceId);
            var ids = new List<Guid>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                    ids.Add(reader.GetGuid(0));
            }
            return Result<IReadOnlyList<Guid>>.Success(ids);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get workspace interfaces");
            return Result<IReadOnlyList<Guid>>.Failure($"Failed to get workspace interfaces: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns ids of workspaces the user belongs to, taken from workspace_members alone; an empty
    /// list means no memberships.
    /// </summary>
    public async Task<Result<IReadOnlyList<Guid>>> GetUserWorkspaceIdsAsync(Guid userId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                "SELECT workspace_id FROM workspace_members WHERE user_id = @uid", conn);
            cmd.Parameters.AddWithValue("uid", userId);
            var ids = new List<Guid>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                    ids.Add(reader.GetGuid(0));
            }
            return Result<IReadOnlyList<Guid>>.Success(ids);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get user workspaces");
            return Result<IReadOnlyList<Guid>>.Failure($"Failed to get user workspaces: {ex.Message}");
        }
    }

    // -- SLA --

    public async Task<Result<SlaDefinition>> CreateSlaDefinitionAsync(SlaDefinition definition, CancellationToken ct = default)
    {
        // Inserts an SLA definition and returns the stored row through RETURNING, with the same id
        // and timestamp defaults as the other inserts.
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO sla_definitions (id, interface_id, org_id, uptime_target_percent, max_error_rate_percent, min_messages_per_hour, max_processing_ms, created_by, created_at, updated_at)
VALUES (@id, @interfaceId, @orgId, @uptimeTarget, @maxErrorRate, @minMessages, @maxProcessing, @createdBy, @createdAt, @updatedAt)
RETURNING id, interface_id, org_id, uptime_target_percent, max_error_rate_percent, min_messages_per_hour, max_processing_ms, created_by, created_at, updated_at",
                conn);
            cmd.Parameters.AddWithValue("id", definition.Id == Guid.Empty ? Guid.NewGuid() : definition.Id);
            cmd.Parameters.AddWithValue("interfaceId", definition.InterfaceId);
            cmd.Parameters.AddWithValue("orgId", definition.OrgId);
            // The four thresholds are passed as given; no range check is made in this method.
            cmd.Parameters.AddWithValue("uptimeTarget", definition.UptimeTargetPercent);
            cmd.Parameters.AddWithValue("maxErrorRate", definition.MaxErrorRatePercent);
            cmd.Parameters.AddWithValue("minMessages", definition.MinMessagesPerHour);
            cmd.Parameters.AddWithValue("maxProcessing", definition.MaxProcessingMs);
            // CreatedBy is optional; casting DBNull.Value to object gives the ?? operator a common
            // type, the same effect as the (object?) casts elsewhere.
            cmd.Parameters.AddWithValue("createdBy", definition.CreatedBy ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("createdAt", definition.CreatedAt == default ? DateTime.UtcNow : definition.CreatedAt);
            cmd.Parameters.AddWithValue("updatedAt", definition.UpdatedAt == default ? DateTime.UtcNow : definition.UpdatedAt);

            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                await reader.ReadAsync(ct);
                return Result<SlaDefinition>.Success(PostgresEnterpriseRowMapper.MapSlaDefinition(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create SLA definition for interface {InterfaceId}", definition.InterfaceId);
            return Result<SlaDefinition>.Failure($"Failed to create SLA definition: {ex.Message}");
        }
    }

    /// <summary>
    /// Looks up a definition by interface id rather than by its own id; only the first returned row
    /// is mapped, and no row at all gives a failed Result naming the interface.
    /// </summary>
    public async Task<Result<SlaDefinition>> GetSlaDefinitionAsync(Guid interfaceId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"SELECT id, interface_id, org_id, uptime_target_percent, max_error_rate_percent, min_messages_per_hour, max_processing_ms, created_by, created_at, updated_at
FROM sla_definitions WHERE interface_id = @interfaceId",
                conn);
            cmd.Parameters.AddWithValue("interfaceId", interfaceId);

            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                if (!await reader.ReadAsync(ct))
                    return Result<SlaDefinition>.Failure($"No SLA definition for interface {interfaceId}");
                return Result<SlaDefinition>.Success(PostgresEnterpriseRowMapper.MapSlaDefinition(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get SLA definition for interface {InterfaceId}", interfaceId);
            return Result<SlaDefinition>.Failure($"Failed to get SLA definition: {ex.Message}");
        }
    }

    /// <summary>
    /// Rewrites the four thresholds on every sla_definitions row with definition.InterfaceId; the
    /// argument's Id, OrgId, CreatedBy, CreatedAt and UpdatedAt are not used, and updated_at comes
    /// from now().
    /// </summary>
    public async Task<Result> UpdateSlaDefinitionAsync(SlaDefinition definition, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"UPDATE sla_definitions
SET uptime_target_percent = @uptimeTarget, max_error_rate_percent = @maxErrorRate,
    min_messages_per_hour = @minMessages, max_processing_ms = @maxProcessing, updated_at = now()
WHERE interface_id = @interfaceId",
                conn);
            cmd.Parameters.AddWithValue("interfaceId", definition.InterfaceId);
            cmd.Parameters.AddWithValue("uptimeTarget", definition.UptimeTargetPercent);
            cmd.Parameters.AddWithValue("maxErrorRate", definition.MaxErrorRatePercent);
            cmd.Parameters.AddWithValue("minMessages", definition.MinMessagesPerHour);
            cmd.Parameters.AddWithValue("maxProcessing", definition.MaxProcessingMs);
            // A missing definition affects no rows and still returns Success, so this call cannot
            // be used to detect absence.
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update SLA definition");
            return Result.Failure($"Failed to update SLA definition: {ex.Message}");
        }
    }

    // -- SLA Breaches --

    public async Task<Result> RecordSlaBreachAsync(SlaBreach breach, CancellationToken ct = default)
    {
        // Inserts one breach row; details use the shared camelCase JSON options and the jsonb cast
        // exactly as in InsertAuditLogAsync.
        try
        {
            var detailsJson = breach.Details is not null
                ? JsonSerializer.Serialize(breach.Details, JsonOptions)
                : null;
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO sla_breaches (id, sla_id, interface_id, org_id, breach_type, threshold, actual_value, bucket, details, created_at)
VALUES (@id, @slaId, @interfaceId, @orgId, @breachType, @threshold, @actualValue, @bucket, @details::jsonb, @createdAt)",
                conn);
            // Id and created_at get the same empty-or-default replacement as the other inserts.
            cmd.Parameters.AddWithValue("id", breach.Id == Guid.Empty ? Guid.NewGuid() : breach.Id);
            cmd.Parameters.AddWithValue("slaId", breach.SlaId);
            cmd.Parameters.AddWithValue("interfaceId", breach.InterfaceId);
            cmd.Parameters.AddWithValue("orgId", breach.OrgId);
            // breach_type, threshold, actual_value and bucket are stored as given; no comparison
            // of the actual value against the threshold happens here.
            cmd.Parameters.AddWithValue("breachType", breach.BreachType);
            cmd.Parameters.AddWithValue("threshold", breach.Threshold);
            cmd.Parameters.AddWithValue("actualValue", breach.ActualValue);
            cmd.Parameters.AddWithValue("bucket", breach.Bucket);
            cmd.Parameters.AddWithValue("details", (object?)detailsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("createdAt", breach.CreatedAt == default ? DateTime.UtcNow : breach.CreatedAt);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record SLA breach");
            return Result.Failure($"Failed to record SLA breach: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists breaches for one interface; the interface id and the optional from and to bounds are
    /// all handed to BuildSlaBreachesQuery, and each row is mapped with MapSlaBreach.
    /// </summary>
    public async Task<Result<IReadOnlyList<SlaBreach>>> GetSlaBreachesAsync(Guid interfaceId, DateTime? from, DateTime? to, CancellationToken ct = default)
    {
        // Built outside the try block, so an exception from the builder reaches the caller without
        // being logged.
        var (sql, parameters) = PostgresEnterpriseQueryBuilder.BuildSlaBreachesQuery(interfaceId, from, to);
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddRange(parameters.ToArray());

            var results = new List<SlaBreach>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                    results.Add(PostgresEnterpriseRowMapper.MapSlaBreach(reader));
            }
            return Result<IReadOnlyList<SlaBreach>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get SLA breaches for interface {InterfaceId}", interfaceId);
            return Result<IReadOnlyList<SlaBreach>>.Failure($"Failed to get SLA breaches: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists every SLA definition in an org, oldest created_at first, with an empty list when there
    /// are none.
    /// </summary>
    public async Task<Result<IReadOnlyList<SlaDefinition>>> GetSlaDefinitionsByOrgAsync(Guid orgId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"SELECT id, interface_id, org_id, uptime_target_percent, max_error_rate_percent, min_messages_per_hour, max_processing_ms, created_by, created_at, updated_at
FROM sla_definitions WHERE org_id = @orgId
ORDER BY created_at",
                conn);
            cmd.Parameters.AddWithValue("orgId", orgId);

            var results = new List<SlaDefinition>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                    results.Add(PostgresEnterpriseRowMapper.MapSlaDefinition(reader));
            }
            return Result<IReadOnlyList<SlaDefinition>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get SLA definitions for org {OrgId}", orgId);
            return Result<IReadOnlyList<SlaDefinition>>.Failure($"Failed to get SLA definitions: {ex.Message}");
        }
    }

    // -- SSO --

    public async Task<Result> UpsertSsoProviderAsync(SsoProviderConfig config, CancellationToken ct = default)
    {
        // Inserts or updates an org's provider of a given type in one statement; ON CONFLICT
        // (org_id, provider_type) requires a unique index or constraint on exactly those columns,
        // or PostgreSQL rejects the statement.
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            // On conflict the existing id, org_id, provider_type, created_by and created_at stay,
            // the id passed or generated below is discarded, and updated_at comes from now()
            // instead of the passed UpdatedAt.
            await using var cmd = new NpgsqlCommand(
                @"INSERT INTO sso_providers (id, org_id, provider_type, display_name, metadata_url, metadata_xml, client_id, client_secret, issuer_url, enabled, jit_provisioning, created_by, created_at, updated_at)
VALUES (@id, @orgId, @providerType, @displayName, @metadataUrl, @metadataXml, @clientId, @clientSecret, @issuerUrl, @enabled, @jitProvisioning, @createdBy, @createdAt, @updatedAt)
ON CONFLICT (org_id, provider_type) DO UPDATE
SET display_name = EXCLUDED.display_name, metadata_url = EXCLUDED.metadata_url, metadata_xml = EXCLUDED.metadata_xml,
    client_id = EXCLUDED.client_id, client_secret = EXCLUDED.client_secret, issuer_url = EXCLUDED.issuer_url,
    enabled = EXCLUDED.enabled, jit_provisioning = EXCLUDED.jit_provisioning, updated_at = now()",
                conn);
            cmd.Parameters.AddWithValue("id", config.Id == Guid.Empty ? Guid.NewGuid() : config.Id);
            cmd.Parameters.AddWithValue("orgId", config.OrgId);
            cmd.Parameters.AddWithValue("providerType", config.ProviderType);
            cmd.Parameters.AddWithValue("displayName", config.DisplayName);
            cmd.Parameters.AddWithValue("metadataUrl", (object?)config.MetadataUrl ?? DBNull.Value);
            cmd.Parameters.AddWithValue("metadataXml", (object?)config.MetadataXml ?? DBNull.Value);
            cmd.Parameters.AddWithValue("clientId", (object?)config.ClientId ?? DBNull.Value);
            // Null optional fields are sent as NULL, and on the update path EXCLUDED carries those
            // NULLs over, so a config that omits a field clears its stored value.
            cmd.Parameters.AddWithValue("clientSecret", (object?)config.ClientSecret ?? DBNull.Value);
            cmd.Parameters.AddWithValue("issuerUrl", (object?)config.IssuerUrl ?? DBNull.Value);
            cmd.Parameters.AddWithValue("enabled", config.Enabled);
            cmd.Parameters.AddWithValue("jitProvisioning", config.JitProvisioning);
            cmd.Parameters.AddWithValue("createdBy", config.CreatedBy ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("createdAt", config.CreatedAt == default ? DateTime.UtcNow : config.CreatedAt);
            cmd.Parameters.AddWithValue("updatedAt", config.UpdatedAt == default ? DateTime.UtcNow : config.UpdatedAt);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to upsert SSO provider for org {OrgId}", config.OrgId);
            return Result.Failure($"Failed to upsert SSO provider: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists an org's providers ordered by provider_type, selecting every column, secrets and
    /// metadata included, for MapSsoProvider.
    /// </summary>
    public async Task<Result<IReadOnlyList<SsoProviderConfig>>> GetSsoProvidersAsync(Guid orgId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                @"SELECT id, org_id, provider_type, display_name, metadata_url, metadata_xml, client_id, client_secret, issuer_url, enabled, jit_provisioning, created_by, created_at, updated_at
FROM sso_providers WHERE org_id = @orgId ORDER BY provider_type",
                conn);
            cmd.Parameters.AddWithValue("orgId", orgId);

            var results = new List<SsoProviderConfig>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                    results.Add(PostgresEnterpriseRowMapper.MapSsoProvider(reader));
            }
            return Result<IReadOnlyList<SsoProviderConfig>>.Success(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get SSO providers for org {OrgId}", orgId);
            return Result<IReadOnlyList<SsoProviderConfig>>.Failure($"Failed to get SSO providers: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the provider matching org and provider type; when nothing matches the call still
    /// returns Success.
    /// </summary>
    public async Task<Result> DeleteSsoProviderAsync(Guid orgId, string providerType, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                "DELETE FROM sso_providers WHERE org_id = @orgId AND provider_type = @providerType", conn);
            cmd.Parameters.AddWithValue("orgId", orgId);
            cmd.Parameters.AddWithValue("providerType", providerType);
            await cmd.ExecuteNonQueryAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete SSO provider");
            return Result.Failure($"Failed to delete SSO provider: {ex.Message}");
        }
    }
}
