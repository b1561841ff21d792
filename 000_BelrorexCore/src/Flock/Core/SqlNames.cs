using Belrorex.Flock.Core.Model;

namespace Belrorex.Flock.Core;

/// <summary>Quotes PostgreSQL identifiers so table and column names from a schema go into SQL safely.</summary>
public static class SqlNames
{
    /// <summary><c>"name"</c>, with any inner double quote doubled.</summary>
    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>The table's quoted, schema-qualified name.</summary>
    public static string Table(TableSchema table) => Table(table.Schema, table.Name);

    /// <summary>The quoted name of table <paramref name="name"/>, qualified by <paramref name="schema"/> when there is one.</summary>
    public static string Table(string? schema, string name) =>
        schema is null ? Quote(name) : Quote(schema) + "." + Quote(name);
}
