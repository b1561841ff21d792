using Belrorex.Flock.Core.Model;

namespace Belrorex.Flock.Core;

/// <summary>Quotes PostgreSQL identifiers so table and column names from a schema go into SQL safely.</summary>
public static class SqlNames
{
    /// <summary><c>"name"</c>, with any inner double quote doubled.</summary>
    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>The table's quoted, schema-qualified name.</summary>
    public static string Table(TableSchema table) =>
        table.Schema is null ? Quote(table.Name) : Quote(table.Schema) + "." + Quote(table.Name);
}
