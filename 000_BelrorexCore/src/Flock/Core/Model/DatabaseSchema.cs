namespace Belrorex.Flock.Core.Model;

/// <summary>The tables of one database, as introspected over a connection or parsed from DDL.</summary>
public sealed record DatabaseSchema
{
    /// <summary>The provider the schema came from (e.g. <c>postgres</c>).</summary>
    public required string Provider { get; init; }

    /// <summary>The database name, when known.</summary>
    public string? Database { get; init; }

    /// <summary>When the schema was read (UTC).</summary>
    public DateTime IntrospectedAt { get; init; }

    /// <summary>The tables, ordered by schema and name.</summary>
    public required IReadOnlyList<TableSchema> Tables { get; init; }

    /// <summary>The table named <paramref name="name"/> in <paramref name="schema"/> (any schema when null), or null.</summary>
    public TableSchema? FindTable(string? schema, string name) =>
        Tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)
            && (schema is null || string.Equals(t.Schema, schema, StringComparison.OrdinalIgnoreCase)));
}
