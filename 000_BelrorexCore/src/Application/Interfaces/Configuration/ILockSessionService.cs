using Belrorex.Core.Domain.Configuration.Entities;

namespace Belrorex.Core.Application.Interfaces.Configuration;

/// <summary>
/// Keeps lock sessions: named sets of field values that generation pins into every message.
/// Names are matched without regard to case.
/// </summary>
public interface ILockSessionService
{
    /// <summary>Every session, by name.</summary>
    Task<Result<IReadOnlyList<LockSession>>> ListSessionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a session, with <paramref name="initialValues"/> (field path → value) pinned. Fails
    /// when the name is taken (LOCK_SESSION_EXISTS) or a value is refused as by
    /// <see cref="SetValueAsync"/>.
    /// </summary>
    Task<Result<LockSession>> CreateSessionAsync(
        string name,
        LockScope scope,
        string? description,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? initialValues = null);

    /// <summary>The session named <paramref name="name"/>, or LOCK_SESSION_NOT_FOUND.</summary>
    Task<Result<LockSession>> GetSessionAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames a session and, when given, replaces its description. Fails when the new name is
    /// another session's (LOCK_SESSION_EXISTS).
    /// </summary>
    Task<Result<LockSession>> RenameSessionAsync(
        string name, string newName, string? description, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pins <paramref name="value"/> at <paramref name="fieldPath"/>, replacing a value pinned at
    /// the same path. Fails on a path that is not a field path (INVALID_FIELD_PATH) or one that
    /// covers or lies inside another pinned path (LOCK_CONFLICT), e.g. <c>PID.5</c> beside
    /// <c>PID.5.1</c>.
    /// </summary>
    Task<Result> SetValueAsync(
        string name, string fieldPath, string value, string? reason, CancellationToken cancellationToken = default);

    /// <summary>Unpins the value at <paramref name="fieldPath"/>; fails when none is pinned there.</summary>
    Task<Result> RemoveValueAsync(string name, string fieldPath, CancellationToken cancellationToken = default);

    /// <summary>Deletes the session.</summary>
    Task<Result> RemoveSessionAsync(string name, CancellationToken cancellationToken = default);
}
