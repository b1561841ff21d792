namespace Belrorex.Flock.Core.Model;

/// <summary>A foreign key: columns of one table that point at columns of another.</summary>
public sealed record ForeignKeySchema
{
    public required string ConstraintName { get; init; }

    /// <summary>The referencing columns, in key order.</summary>
    public required IReadOnlyList<string> Columns { get; init; }

    public string? ReferencedSchema { get; init; }

    public required string ReferencedTable { get; init; }

    /// <summary>The referenced columns, paired with <see cref="Columns"/> by position.</summary>
    public required IReadOnlyList<string> ReferencedColumns { get; init; }
}
