namespace Belrorex.Flock.Core.Model;

/// <summary>One table: its columns, primary key and foreign keys.</summary>
public sealed record TableSchema
{
    /// <summary>The schema (namespace) the table lives in; null when the DDL named none.</summary>
    public string? Schema { get; init; }

    public required string Name { get; init; }

    /// <summary>What the table holds (see <see cref="TableClassifier"/>); null until classified.</summary>
    public string? Classification { get; init; }

    /// <summary>The columns in declaration order.</summary>
    public required IReadOnlyList<ColumnSchema> Columns { get; init; }

    /// <summary>The primary key's columns in key order; empty when the table has none.</summary>
    public IReadOnlyList<string> PrimaryKey { get; init; } = [];

    public IReadOnlyList<ForeignKeySchema> ForeignKeys { get; init; } = [];

    /// <summary><c>schema.name</c>, or the name alone when there is no schema.</summary>
    public string QualifiedName => Schema is null ? Name : $"{Schema}.{Name}";

    /// <summary>The column named <paramref name="name"/>, or null.</summary>
    public ColumnSchema? FindColumn(string name) =>
        Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether this is the table a foreign key points at.</summary>
    public bool IsTarget(ForeignKeySchema foreignKey) =>
        string.Equals(Name, foreignKey.ReferencedTable, StringComparison.OrdinalIgnoreCase)
        && (foreignKey.ReferencedSchema is null || Schema is null
            || string.Equals(Schema, foreignKey.ReferencedSchema, StringComparison.OrdinalIgnoreCase));
}
