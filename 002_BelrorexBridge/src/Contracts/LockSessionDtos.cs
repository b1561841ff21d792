namespace Belrorex.Bridge.Contracts;

/// <summary>A single locked value within a session.</summary>
public record LockedValueDto
{
    public required string FieldPath { get; init; }
    public required string Value { get; init; }
    public string? DataType { get; init; }
}

/// <summary>Request to create a new lock session.</summary>
public record CreateLockSessionRequest
{
    public required string Name { get; init; }
    /// <summary>
    /// Falls back to "Custom" when the request omits a scope.
    /// </summary>
    public string Scope { get; init; } = "Custom";
    public string? Description { get; init; }
    /// <summary>
    /// May be null, whereas LockSessionDto.LockedValues defaults to an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string>? InitialValues { get; init; }
}

/// <summary>Request to rename a lock session.</summary>
public record RenameLockSessionRequest
{
    public required string NewName { get; init; }
    public string? Description { get; init; }
}

/// <summary>Lock session information.</summary>
public record LockSessionDto
{
    public required string Name { get; init; }
    public required string Scope { get; init; }
    public string? Description { get; init; }
    public IReadOnlyDictionary<string, string> LockedValues { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Not required, so a record built without it holds DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; init; }
}
