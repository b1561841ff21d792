namespace Belrorex.Flock.Core.Model;

/// <summary>One column of a table.</summary>
public sealed record ColumnSchema
{
    public required string Name { get; init; }

    /// <summary>The data type in lower case, as information_schema names it (e.g. <c>integer</c>, <c>character varying</c>).</summary>
    public required string DataType { get; init; }

    public bool IsNullable { get; init; } = true;

    /// <summary>The column has a default the database fills in.</summary>
    public bool HasDefault { get; init; }

    /// <summary>The database assigns the value (identity or serial column).</summary>
    public bool IsIdentity { get; init; }

    /// <summary>A generated (computed) column that cannot be written.</summary>
    public bool IsGenerated { get; init; }

    /// <summary>The longest text the column holds, when bounded.</summary>
    public int? MaxLength { get; init; }
}
