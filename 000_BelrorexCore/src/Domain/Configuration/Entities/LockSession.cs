namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>
/// A named set of pinned field values: every message generated under the session holds them.
/// </summary>
public sealed record LockSession
{
    public required string Name { get; init; }

    public LockScope Scope { get; init; } = LockScope.Custom;

    public string? Description { get; init; }

    /// <summary>The pinned values; no two share a field path or cover one another.</summary>
    public IReadOnlyList<LockedValue> LockedValues { get; init; } = [];

    public DateTime CreatedAt { get; init; }
}
