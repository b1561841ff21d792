using System.Text;
using Belrorex.Flock.Core.Model;

namespace Belrorex.Flock.Core;

/// <summary>Draws a schema as a Mermaid <c>erDiagram</c>: each table with its columns, each foreign key as a relationship.</summary>
public static class MermaidSchemaRenderer
{
    public static string Render(DatabaseSchema schema)
    {
        var sb = new StringBuilder("erDiagram\n");
        foreach (var table in schema.Tables)
        {
            sb.Append("    ").Append(Name(table.Name)).Append(" {\n");
            foreach (var column in table.Columns)
            {
                var keys = new List<string>();
                if (table.PrimaryKey.Contains(column.Name, StringComparer.OrdinalIgnoreCase)) keys.Add("PK");
                if (table.ForeignKeys.Any(f => f.Columns.Contains(column.Name, StringComparer.OrdinalIgnoreCase))) keys.Add("FK");
                sb.Append("        ").Append(Name(column.DataType)).Append(' ').Append(Name(column.Name));
                if (keys.Count > 0) sb.Append(' ').Append(string.Join(",", keys));
                sb.Append('\n');
            }

            sb.Append("    }\n");
        }

        foreach (var table in schema.Tables)
        {
            foreach (var fk in table.ForeignKeys)
            {
                var optional = fk.Columns.Any(c => table.FindColumn(c)?.IsNullable ?? true);
                sb.Append("    ").Append(Name(fk.ReferencedTable)).Append(optional ? " |o--o{ " : " ||--o{ ")
                    .Append(Name(table.Name)).Append(" : \"").Append(fk.ConstraintName.Replace("\"", "'")).Append("\"\n");
            }
        }

        return sb.ToString();
    }

    /// <summary>Mermaid names take letters, digits, '_' and '-'; anything else becomes '_'.</summary>
    private static string Name(string value) =>
        new(value.Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' ? c : '_').ToArray());
}
