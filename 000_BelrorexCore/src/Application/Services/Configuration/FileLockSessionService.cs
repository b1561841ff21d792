using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Configuration;
using Belrorex.Core.Domain.Configuration.Entities;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.Configuration;

/// <summary>
/// <see cref="ILockSessionService"/> over one JSON file (<c>lock-sessions.json</c>) in a given
/// folder, created on the first write. Field paths are kept in dotted form (<c>PID.5.1</c>).
/// </summary>
public sealed class FileLockSessionService : ILockSessionService
{
    private const string FileName = "lock-sessions.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _directory;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Keeps the sessions in <paramref name="directory"/>.</summary>
    public FileLockSessionService(string directory) => _directory = directory;

    public async Task<Result<IReadOnlyList<LockSession>>> ListSessionsAsync(CancellationToken cancellationToken = default)
    {
        var sessions = await ReadAsync(cancellationToken);
        return Result<IReadOnlyList<LockSession>>.Success(
            sessions.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public Task<Result<LockSession>> CreateSessionAsync(
        string name,
        LockScope scope,
        string? description,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? initialValues = null) =>
        UpdateAsync(sessions =>
        {
            if (string.IsNullOrWhiteSpace(name))
                return Result<LockSession>.Failure(Error.Validation("A lock session needs a name."));
            if (Find(sessions, name) is not null)
                return Result<LockSession>.Failure(Exists(name));

            var now = DateTime.UtcNow;
            var session = new LockSession { Name = name.Trim(), Scope = scope, Description = description, CreatedAt = now };
            foreach (var (path, value) in initialValues ?? new Dictionary<string, string>())
            {
                var pinned = Pin(session, path, value, reason: null, now);
                if (pinned.IsFailure) return pinned;
                session = pinned.Value;
            }

            sessions.Add(session);
            return Result<LockSession>.Success(session);
        }, cancellationToken);

    public async Task<Result<LockSession>> GetSessionAsync(string name, CancellationToken cancellationToken = default)
    {
        var session = Find(await ReadAsync(cancellationToken), name);
        return session is null
            ? Result<LockSession>.Failure(NotFound(name))
            : Result<LockSession>.Success(session);
    }

    public Task<Result<LockSession>> RenameSessionAsync(
        string name, string newName, string? description, CancellationToken cancellationToken = default) =>
        UpdateAsync(sessions =>
        {
            var session = Find(sessions, name);
            if (session is null) return Result<LockSession>.Failure(NotFound(name));
            if (string.IsNullOrWhiteSpace(newName))
                return Result<LockSession>.Failure(Error.Validation("The new name is empty."));
            if (Find(sessions, newName) is { } other && !ReferenceEquals(other, session))
                return Result<LockSession>.Failure(Exists(newName));

            var renamed = session with { Name = newName.Trim(), Description = description ?? session.Description };
            sessions[sessions.IndexOf(session)] = renamed;
            return Result<LockSession>.Success(renamed);
        }, cancellationToken);

    public async Task<Result> SetValueAsync(
        string name, string fieldPath, string value, string? reason, CancellationToken cancellationToken = default) =>
        await UpdateAsync(sessions =>
        {
            var session = Find(sessions, name);
            if (session is null) return Result<LockSession>.Failure(NotFound(name));
            var pinned = Pin(session, fieldPath, value, reason, DateTime.UtcNow);
            if (pinned.IsSuccess) sessions[sessions.IndexOf(session)] = pinned.Value;
            return pinned;
        }, cancellationToken);

    public async Task<Result> RemoveValueAsync(string name, string fieldPath, CancellationToken cancellationToken = default) =>
        await UpdateAsync(sessions =>
        {
            var session = Find(sessions, name);
            if (session is null) return Result<LockSession>.Failure(NotFound(name));
            var path = HL7FieldPath.TryParse(fieldPath, out var parsed) ? parsed.ToString() : fieldPath;
            var kept = session.LockedValues.Where(v => v.FieldPath != path).ToList();
            if (kept.Count == session.LockedValues.Count)
                return Result<LockSession>.Failure(Error.Create("LOCK_VALUE_NOT_FOUND", $"No value is pinned at '{fieldPath}' in '{session.Name}'."));

            var updated = session with { LockedValues = kept };
            sessions[sessions.IndexOf(session)] = updated;
            return Result<LockSession>.Success(updated);
        }, cancellationToken);

    public async Task<Result> RemoveSessionAsync(string name, CancellationToken cancellationToken = default) =>
        await UpdateAsync(sessions =>
        {
            var session = Find(sessions, name);
            if (session is null) return Result<LockSession>.Failure(NotFound(name));
            sessions.Remove(session);
            return Result<LockSession>.Success(session);
        }, cancellationToken);

    /// <summary>The session with the value pinned, or why it cannot be.</summary>
    private static Result<LockSession> Pin(LockSession session, string fieldPath, string value, string? reason, DateTime at)
    {
        if (!HL7FieldPath.TryParse(fieldPath, out var parsed))
            return Result<LockSession>.Failure(Error.Create("INVALID_FIELD_PATH",
                $"'{fieldPath}' is not a field path; write it as PID.5 or PID.5.1."));

        var path = parsed.ToString();
        var conflict = session.LockedValues.FirstOrDefault(v => v.FieldPath != path && Overlaps(v.FieldPath, path));
        if (conflict is not null)
            return Result<LockSession>.Failure(Error.Create("LOCK_CONFLICT",
                $"'{path}' overlaps the value pinned at '{conflict.FieldPath}' in '{session.Name}'; unpin it first."));

        var values = session.LockedValues.Where(v => v.FieldPath != path).ToList();
        values.Add(new LockedValue { FieldPath = path, Value = value ?? string.Empty, Reason = reason, LockedAt = at });
        return Result<LockSession>.Success(session with { LockedValues = values });
    }

    /// <summary>True when one path is the other's field and the other one of its components.</summary>
    private static bool Overlaps(string a, string b) =>
        a.StartsWith(b + ".", StringComparison.Ordinal) || b.StartsWith(a + ".", StringComparison.Ordinal);

    private static LockSession? Find(List<LockSession> sessions, string name) =>
        sessions.FirstOrDefault(s => string.Equals(s.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static Error NotFound(string name) =>
        Error.Create("LOCK_SESSION_NOT_FOUND", $"No lock session is named '{name}'.");

    private static Error Exists(string name) =>
        Error.Create("LOCK_SESSION_EXISTS", $"A lock session named '{name}' already exists.");

    private async Task<Result<LockSession>> UpdateAsync(
        Func<List<LockSession>, Result<LockSession>> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var sessions = await ReadFileAsync(cancellationToken);
            var result = change(sessions);
            if (result.IsFailure) return result;

            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, FileName);
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(sessions, JsonOptions), cancellationToken);
            File.Move(path + ".tmp", path, overwrite: true);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<LockSession>> ReadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await ReadFileAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<LockSession>> ReadFileAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(_directory, FileName);
        if (!File.Exists(path)) return [];
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<LockSession>>(stream, JsonOptions, cancellationToken) ?? [];
    }
}
