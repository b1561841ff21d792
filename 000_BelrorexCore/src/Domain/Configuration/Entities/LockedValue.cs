namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>One field value a lock session pins, as <c>PID.5</c> or <c>PID.5.1</c>.</summary>
public sealed record LockedValue
{
    /// <summary>The field, normalised to dotted form (<c>PID-5.1</c> is kept as <c>PID.5.1</c>).</summary>
    public required string FieldPath { get; init; }

    public required string Value { get; init; }

    /// <summary>Why the value is pinned, when the caller said.</summary>
    public string? Reason { get; init; }

    public DateTime LockedAt { get; init; }
}
