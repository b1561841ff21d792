/*
 * Stores alert saved views in a SQLite table, one row per view, with the whole view serialized as
 * JSON in payload_json and a few values copied into columns for filtering and for the name
 * uniqueness index. Each public method first makes sure the schema exists, then opens its own
 * connection. Create, update and delete run inside a transaction that checks visibility and name
 * collisions before writing. A viewer can see a view when it is shared or when the viewer owns it.
 * Database errors come back as Result failures instead of being thrown, and invalid names fail
 * before any database work.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>SQLite saved-view store. Each view serializes to one JSON block so the
/// schema never needs to understand filter semantics.</summary>
public sealed class SqliteAlertSavedViewRepository : IAlertSavedViewRepository
{
    /// <summary>
    /// Checked against the trimmed name in NormalizeName.
    /// </summary>
    public const int MaximumNameLength = 80;
    /// <summary>
    /// Every shared view in a workspace uses this one scope key, so shared names must be unique
    /// across the workspace, while private views get "private:" plus the owner id and only collide
    /// with the same owner's views.
    /// </summary>
    const string SharedScope = "shared";
    const string NotFound = "Saved view not found.";
    readonly string _connectionString;
    readonly ILogger<SqliteAlertSavedViewRepository> _logger;
    /// <summary>
    /// Lets only one caller at a time run the schema creation in EnsureInitializedAsync.
    /// </summary>
    readonly SemaphoreSlim _initializeLock = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase JSON names and case-insensitive reads; the same instance
    /// serializes in WriteAsync and deserializes in Deserialize, so stored payloads round-trip.
    /// </summary>
    readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    bool _initialized;

    /// <summary>
    /// The unique index on (workspace_id, scope_key, name_key) enforces the same rule as
    /// NameIsTakenAsync inside the database; the second index matches the visibility and owner
    /// filter used when listing and finding.
    /// </summary>
    const string SchemaSql = """
CREATE TABLE IF NOT EXISTS loft_alert_saved_views(
 id TEXT PRIMARY KEY, workspace_id TEXT NOT NULL, name_key TEXT NOT NULL, visibility TEXT NOT NULL,
 owner_id TEXT NOT NULL, scope_key TEXT NOT NULL, updated_at TEXT NOT NULL, payload_json TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ux_loft_alert_saved_views_name ON loft_alert_saved_views(workspace_id,scope_key,name_key);
CREATE INDEX IF NOT EXISTS idx_loft_alert_saved_views_scope ON loft_alert_saved_views(workspace_id,visibility,owner_id);
""";

    public SqliteAlertSavedViewRepository(string connectionString, ILogger<SqliteAlertSavedViewRepository> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// Returns the workspace's shared views plus the viewer's private ones, sorted by lowercased
    /// name, or an empty list if there are none. If any single payload fails to deserialize, the
    /// whole call fails.
    /// </summary>
    public async Task<Result<IReadOnlyList<AlertSavedView>>> ListAsync(string workspaceId, string viewerId, CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT payload_json FROM loft_alert_saved_views
WHERE workspace_id=@workspace AND (visibility=@shared OR owner_id=@viewer)
ORDER BY name_key ASC
""";
            command.Parameters.AddWithValue("@workspace", workspaceId);
            // Visibility is stored as the enum name text by WriteAsync, so the comparison must use
            // the same ToString form.
            command.Parameters.AddWithValue("@shared", AlertSavedViewVisibility.Shared.ToString());
            command.Parameters.AddWithValue("@viewer", viewerId);
            var items = new List<AlertSavedView>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) items.Add(Deserialize(reader.GetString(0)));
            return Result<IReadOnlyList<AlertSavedView>>.Success(items);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to list Loft alert saved views");
            return Result<IReadOnlyList<AlertSavedView>>.Failure("Saved view query failed: " + exception.Message);
        }
    }

    /// <summary>
    /// A private view owned by someone else yields the same NotFound failure as an id that does not
    /// exist. Unlike the other public methods, this one does not log its failures.
    /// </summary>
    public async Task<Result<AlertSavedView>> GetAsync(string workspaceId, string viewerId, Guid viewId, CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection = await OpenAsync(cancellationToken);
            var visible = await FindVisibleAsync(connection, null, workspaceId, viewerId, viewId, cancellationToken);
            return visible is null ? Result<AlertSavedView>.Failure(NotFound) : Result<AlertSavedView>.Success(visible);
        }
        catch (Exception exception) { return Result<AlertSavedView>.Failure("Saved view query failed: " + exception.Message); }
    }

    public async Task<Result<AlertSavedView>> CreateAsync(string workspaceId, string ownerId, AlertSavedViewDraft draft, CancellationToken cancellationToken = default)
    {
        // Validation happens before the database is touched, so a bad name never opens a
        // connection.
        var name = NormalizeName(draft.Name);
        if (name.IsFailure) return Result<AlertSavedView>.Failure(name.Error.Message);
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection = await OpenAsync(cancellationToken);
            // The name check and the insert share one transaction; on the early duplicate return
            // nothing has been written and the transaction is never committed.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            // For example, Private with owner "u1" gives "private:u1", and Shared gives "shared"
            // for any owner.
            var scopeKey = ScopeKey(draft.Visibility, ownerId);
            // Null excluding because a new view has no row of its own to skip.
            if (await NameIsTakenAsync(connection, transaction, workspaceId, scopeKey, name.Value, null, cancellationToken))
                return Result<AlertSavedView>.Failure("A saved view named '" + name.Value + "' already exists in this scope.");
            var now = DateTime.UtcNow;
            var view = new AlertSavedView
            {
                Id = Guid.NewGuid(), WorkspaceId = workspaceId, Name = name.Value,
                Visibility = draft.Visibility, OwnerId = ownerId, Query = NormalizeQuery(draft.Query),
                CreatedAt = now, UpdatedAt = now
            };
            // insert: true picks the INSERT statement; the column values come from the view
            // itself.
            await WriteAsync(connection, transaction, view, insert: true, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return Result<AlertSavedView>.Success(view);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to create a Loft alert saved view");
            return Result<AlertSavedView>.Failure("Saved view create failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Any viewer who can see the view may update it, and that includes shared views owned by
    /// someone else.
    /// </summary>
    public async Task<Result<AlertSavedView>> UpdateAsync(string workspaceId, string viewerId, Guid viewId, AlertSavedViewDraft draft, CancellationToken cancellationToken = default)
    {
        var name = NormalizeName(draft.Name);
        if (name.IsFailure) return Result<AlertSavedView>.Failure(name.Error.Message);
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            var existing = await FindVisibleAsync(connection, transaction, workspaceId, viewerId, viewId, cancellationToken);
            if (existing is null) return Result<AlertSavedView>.Failure(NotFound);
            // Making a view private hands ownership to the viewer; a shared view keeps its current
            // owner. For example, if B changes A's shared view to Private, the owner becomes B and
            // the scope becomes "private:B".
            var ownerId = draft.Visibility == AlertSavedViewVisibility.Private ? viewerId : existing.OwnerId;
            var scopeKey = ScopeKey(draft.Visibility, ownerId);
            // Passing viewId excludes the view's own row, so saving the same name again, or only
            // changing its case, is not reported as a collision.
            if (await NameIsTakenAsync(connection, transaction, workspaceId, scopeKey, name.Value, viewId, cancellationToken))
                return Result<AlertSavedView>.Failure("A saved view named '" + name.Value + "' already exists in this scope.");
            // The with expression keeps Id, WorkspaceId and CreatedAt from the stored view.
            var updated = existing with
            {
                Name = name.Value, Visibility = draft.Visibility, OwnerId = ownerId,
                Query = NormalizeQuery(draft.Query), UpdatedAt = DateTime.UtcNow
            };
            await WriteAsync(connection, transaction, updated, insert: false, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return Result<AlertSavedView>.Success(updated);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to update a Loft alert saved view");
            return Result<AlertSavedView>.Failure("Saved view update failed: " + exception.Message);
        }
    }

    /// <summary>
    /// On success it returns the view as it was before deletion, and the same visibility rule as
    /// GetAsync decides who may delete.
    /// </summary>
    public async Task<Result<AlertSavedView>> DeleteAsync(string workspaceId, string viewerId, Guid viewId, CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            var existing = await FindVisibleAsync(connection, transaction, workspaceId, viewerId, viewId, cancellationToken);
            if (existing is null) return Result<AlertSavedView>.Failure(NotFound);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM loft_alert_saved_views WHERE id=@id AND workspace_id=@workspace";
            command.Parameters.AddWithValue("@id", viewId.ToString());
            command.Parameters.AddWithValue("@workspace", workspaceId);
            await command.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return Result<AlertSavedView>.Success(existing);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to delete a Loft alert saved view");
            return Result<AlertSavedView>.Failure("Saved view delete failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Takes a null transaction for plain reads from GetAsync. ExecuteScalarAsync returns the first
    /// column of the first row, and the cast yields null when no row matches, which becomes a null
    /// result.
    /// </summary>
    async Task<AlertSavedView?> FindVisibleAsync(SqliteConnection connection, SqliteTransaction? transaction, string workspaceId, string viewerId, Guid viewId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT payload_json FROM loft_alert_saved_views
WHERE id=@id AND workspace_id=@workspace AND (visibility=@shared OR owner_id=@viewer)
""";
        command.Parameters.AddWithValue("@id", viewId.ToString());
        command.Parameters.AddWithValue("@workspace", workspaceId);
        command.Parameters.AddWithValue("@shared", AlertSavedViewVisibility.Shared.ToString());
        command.Parameters.AddWithValue("@viewer", viewerId);
        var value = await command.ExecuteScalarAsync(cancellationToken) as string;
        return value is null ? null : Deserialize(value);
    }

    /// <summary>
    /// Compares lowercased names within a single workspace and scope, so matching is
    /// case-insensitive; excluding skips one id when a view is checked against its own row.
    /// </summary>
    async Task<bool> NameIsTakenAsync(SqliteConnection connection, SqliteTransaction? transaction, string workspaceId, string scopeKey, string name, Guid? excluding, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COUNT(*) FROM loft_alert_saved_views
WHERE workspace_id=@workspace AND scope_key=@scope AND name_key=@name AND (@excluding IS NULL OR id<>@excluding)
""";
        command.Parameters.AddWithValue("@workspace", workspaceId);
        command.Parameters.AddWithValue("@scope", scopeKey);
        command.Parameters.AddWithValue("@name", NameKey(name));
        // A null excluding is sent as DBNull so "@excluding IS NULL" is true and no row is
        // skipped.
        command.Parameters.AddWithValue("@excluding", excluding?.ToString() ?? (object)DBNull.Value);
        var count = await command.ExecuteScalarAsync(cancellationToken);
        // Convert.ToInt32 accepts the integer type that SQLite returns for COUNT(*).
        return Convert.ToInt32(count) > 0;
    }

    /// <summary>
    /// Recomputes name_key and scope_key from the view being written, so these columns always match
    /// the payload's Name, Visibility and OwnerId.
    /// </summary>
    async Task WriteAsync(SqliteConnection connection, SqliteTransaction? transaction, AlertSavedView view, bool insert, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = insert
            ? """
INSERT INTO loft_alert_saved_views(id,workspace_id,name_key,visibility,owner_id,scope_key,updated_at,payload_json)
VALUES(@id,@workspace,@name,@visibility,@owner,@scope,@updated,@payload)
"""
            : """
UPDATE loft_alert_saved_views
SET name_key=@name,visibility=@visibility,owner_id=@owner,scope_key=@scope,updated_at=@updated,payload_json=@payload
WHERE id=@id AND workspace_id=@workspace
""";
        command.Parameters.AddWithValue("@id", view.Id.ToString());
        command.Parameters.AddWithValue("@workspace", view.WorkspaceId);
        command.Parameters.AddWithValue("@name", NameKey(view.Name));
        command.Parameters.AddWithValue("@visibility", view.Visibility.ToString());
        command.Parameters.AddWithValue("@owner", view.OwnerId);
        command.Parameters.AddWithValue("@scope", ScopeKey(view.Visibility, view.OwnerId));
        // The "O" round-trip format gives ISO 8601 text, which sorts in time order as a string.
        command.Parameters.AddWithValue("@updated", view.UpdatedAt.ToString("O"));
        // The payload holds the full record, including CreatedAt and Query, which have no columns
        // of their own.
        command.Parameters.AddWithValue("@payload", JsonSerializer.Serialize(view, _json));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Clears the paging cursor so a saved view always starts at the first page, and clamps Limit
    /// to 1–200, so 0 becomes 1 and 500 becomes 200.
    /// </summary>
    static AlertCaseQuery NormalizeQuery(AlertCaseQuery query) =>
        query with { CursorLastSeenAt = null, CursorId = null, Limit = Math.Clamp(query.Limit, 1, 200) };

    /// <summary>
    /// Null or whitespace-only input fails. Length is measured after trimming, so 82 characters
    /// made of 80 plus a space at each end are accepted as an 80-character name.
    /// </summary>
    static Result<string> NormalizeName(string? name)
    {
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return Result<string>.Failure("A saved view name is required.");
        return trimmed.Length <= MaximumNameLength
            ? Result<string>.Success(trimmed)
            : Result<string>.Failure($"A saved view name may not exceed {MaximumNameLength} characters.");
    }

    static string ScopeKey(AlertSavedViewVisibility visibility, string ownerId) =>
        visibility == AlertSavedViewVisibility.Shared ? SharedScope : "private:" + ownerId;

    /// <summary>
    /// "Triage" and "TRIAGE" map to the same key; the payload keeps the original casing.
    /// </summary>
    static string NameKey(string name) => name.ToLowerInvariant();

    /// <summary>
    /// A payload of JSON null deserializes to null and throws here; the public methods' catch
    /// blocks turn that into a failure.
    /// </summary>
    AlertSavedView Deserialize(string value) =>
        JsonSerializer.Deserialize<AlertSavedView>(value, _json) ?? throw new InvalidOperationException("Stored AlertSavedView payload is invalid.");

    /// <summary>
    /// The flag is checked before and again after taking the lock, so callers after the first skip
    /// the lock. If the schema command throws, the flag stays false and the next call tries again.
    /// </summary>
    async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        await _initializeLock.WaitAsync(cancellationToken);
        try
        {
            if (_initialized) return;
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = SchemaSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
            _initialized = true;
        }
        finally { _initializeLock.Release(); }
    }

    /// <summary>
    /// Returns a new open connection on every call, and the caller disposes it. busy_timeout makes
    /// SQLite wait up to 5000 ms for a locked database before returning a busy error.
    /// </summary>
    async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        await pragma.ExecuteNonQueryAsync(cancellationToken);
        return connection;
    }
}
