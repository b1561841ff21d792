using System.Globalization;
using System.Text;
using Belrorex.Core;
using Belrorex.Flock.Core.Model;

namespace Belrorex.Flock.Core;

/// <summary>
/// Reads tables from PostgreSQL-style DDL: <c>CREATE TABLE</c> with its columns, inline and table
/// primary keys and foreign keys, and <c>ALTER TABLE … ADD … KEY</c>. Other statements are skipped
/// with a warning; a foreign key to a table the DDL does not declare is kept and warned about.
/// </summary>
public static class DdlSchemaParser
{
    private static readonly HashSet<string> ColumnModifierWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOT", "NULL", "PRIMARY", "REFERENCES", "DEFAULT", "UNIQUE", "CHECK", "CONSTRAINT", "GENERATED", "COLLATE",
    };

    /// <summary>Parses <paramref name="ddl"/>; fails when it declares no table.</summary>
    public static Result<DdlIngestResult> Parse(string ddl, string provider)
    {
        var tables = new List<TableBuilder>();
        var warnings = new List<string>();

        foreach (var statement in SplitStatements(Tokenize(ddl)))
        {
            var reader = new TokenReader(statement);
            if (reader.TakeWords("CREATE", "TABLE") || reader.TakeWords("CREATE", "UNLOGGED", "TABLE"))
            {
                reader.TakeWords("IF", "NOT", "EXISTS");
                var (schema, name) = reader.QualifiedName();
                if (name is null || !reader.Take("("))
                {
                    warnings.Add($"Skipped a CREATE TABLE it could not read: {Preview(statement)}");
                    continue;
                }

                var table = new TableBuilder(schema, name);
                foreach (var item in reader.ListItems())
                    ReadTableItem(table, new TokenReader(item), warnings);
                tables.Add(table);
            }
            else if (reader.TakeWords("ALTER", "TABLE"))
            {
                reader.TakeWords("IF", "EXISTS");
                reader.TakeWords("ONLY");
                var (schema, name) = reader.QualifiedName();
                var table = tables.FirstOrDefault(t => t.Matches(schema, name));
                if (table is null || !reader.TakeWords("ADD"))
                {
                    warnings.Add($"Skipped an ALTER TABLE it could not apply: {Preview(statement)}");
                    continue;
                }

                reader.TakeWords("COLUMN");
                ReadTableItem(table, reader, warnings);
            }
            else
            {
                warnings.Add($"Skipped a statement that declares no table: {Preview(statement)}");
            }
        }

        if (tables.Count == 0)
            return Result<DdlIngestResult>.Failure(Error.Create("DDL_PARSE_ERROR", "The DDL declares no table (no CREATE TABLE statement was read)."));

        foreach (var table in tables)
        {
            foreach (var fk in table.ForeignKeys)
            {
                var target = tables.FirstOrDefault(t => t.Matches(fk.ReferencedSchema, fk.ReferencedTable));
                if (target is null)
                    warnings.Add($"{table.Name}.{string.Join(",", fk.Columns)} references {fk.ReferencedTable}, which the DDL does not declare.");
                else if (fk.ReferencedColumns.Count == 0)
                    fk.ReferencedColumns.AddRange(target.PrimaryKey);
            }
        }

        var schemaModel = new DatabaseSchema
        {
            Provider = provider,
            IntrospectedAt = DateTime.UtcNow,
            Tables = tables.Select(t => t.Build()).ToList(),
        };
        return Result<DdlIngestResult>.Success(new DdlIngestResult(TableClassifier.Classify(schemaModel), warnings));
    }

    private static void ReadTableItem(TableBuilder table, TokenReader reader, List<string> warnings)
    {
        string? constraintName = null;
        if (reader.TakeWords("CONSTRAINT"))
            constraintName = reader.Identifier();

        if (reader.TakeWords("PRIMARY", "KEY"))
        {
            table.PrimaryKey.Clear();
            table.PrimaryKey.AddRange(reader.ParenthesizedNames());
        }
        else if (reader.TakeWords("FOREIGN", "KEY"))
        {
            var columns = reader.ParenthesizedNames();
            if (!reader.TakeWords("REFERENCES"))
            {
                warnings.Add($"{table.Name}: a FOREIGN KEY without REFERENCES was skipped.");
                return;
            }

            var (refSchema, refTable) = reader.QualifiedName();
            var refColumns = reader.Peek("(") ? reader.ParenthesizedNames() : [];
            table.ForeignKeys.Add(new ForeignKeyBuilder(constraintName ?? $"{table.Name}_{string.Join("_", columns)}_fkey",
                columns, refSchema, refTable ?? string.Empty, refColumns));
        }
        else if (reader.PeekWord("UNIQUE") || reader.PeekWord("CHECK") || reader.PeekWord("EXCLUDE"))
        {
            // Unique, check and exclusion constraints do not change what is seeded.
        }
        else
        {
            ReadColumn(table, reader);
        }
    }

    private static void ReadColumn(TableBuilder table, TokenReader reader)
    {
        var name = reader.Identifier();
        if (name is null)
            return;

        var typeWords = new List<string>();
        int? length = null;
        while (!reader.AtEnd && !reader.Peek(",") && !ColumnModifierWords.Contains(reader.Current))
        {
            if (reader.Peek("("))
            {
                var arguments = reader.ParenthesizedNames();
                if (arguments.Count > 0 && int.TryParse(arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                    length = n;
                continue;
            }

            typeWords.Add(reader.Next().ToLowerInvariant());
        }

        var column = new ColumnBuilder(name, string.Join(' ', typeWords));
        if (column.DataType is "serial" or "serial4" or "bigserial" or "serial8" or "smallserial" or "serial2")
        {
            column.DataType = column.DataType switch { "bigserial" or "serial8" => "bigint", "smallserial" or "serial2" => "smallint", _ => "integer" };
            column.IsIdentity = column.HasDefault = true;
            column.IsNullable = false;
        }
        else
        {
            column.DataType = NormalizeType(column.DataType);
        }

        if (column.DataType is "character varying" or "character")
            column.MaxLength = length;

        while (!reader.AtEnd)
        {
            if (reader.TakeWords("NOT", "NULL"))
                column.IsNullable = false;
            else if (reader.TakeWords("PRIMARY", "KEY"))
            {
                table.PrimaryKey.Clear();
                table.PrimaryKey.Add(name);
            }
            else if (reader.TakeWords("REFERENCES"))
            {
                var (refSchema, refTable) = reader.QualifiedName();
                var refColumns = reader.Peek("(") ? reader.ParenthesizedNames() : [];
                table.ForeignKeys.Add(new ForeignKeyBuilder($"{table.Name}_{name}_fkey", [name], refSchema, refTable ?? string.Empty, refColumns));
            }
            else if (reader.TakeWords("DEFAULT"))
                column.HasDefault = true;
            else if (reader.TakeWords("GENERATED"))
            {
                var identity = false;
                while (!reader.AtEnd && !reader.Peek("(") && !reader.PeekWord("NOT") && !reader.PeekWord("PRIMARY"))
                    identity |= string.Equals(reader.Next(), "IDENTITY", StringComparison.OrdinalIgnoreCase);
                if (identity)
                {
                    column.IsIdentity = column.HasDefault = true;
                    column.IsNullable = false;
                }
                else
                {
                    column.IsGenerated = true;
                }
            }
            else
                reader.Skip();
        }

        table.Columns.Add(column);
    }

    private static string NormalizeType(string type) => type switch
    {
        "int" or "int4" or "integer" => "integer",
        "int8" or "bigint" => "bigint",
        "int2" or "smallint" => "smallint",
        "varchar" or "character varying" => "character varying",
        "char" or "character" or "bpchar" => "character",
        "bool" or "boolean" => "boolean",
        "timestamp" or "timestamp without time zone" => "timestamp without time zone",
        "timestamptz" or "timestamp with time zone" => "timestamp with time zone",
        "decimal" or "numeric" => "numeric",
        "float4" or "real" => "real",
        "float8" or "float" or "double precision" => "double precision",
        "time" or "time without time zone" => "time without time zone",
        _ => type,
    };

    private static string Preview(IReadOnlyList<string> statement)
    {
        var text = string.Join(' ', statement.Take(8));
        return statement.Count > 8 ? text + " …" : text;
    }

    private static IEnumerable<List<string>> SplitStatements(List<string> tokens)
    {
        var current = new List<string>();
        foreach (var token in tokens)
        {
            if (token == ";")
            {
                if (current.Count > 0)
                    yield return current;
                current = [];
            }
            else
            {
                current.Add(token);
            }
        }

        if (current.Count > 0)
            yield return current;
    }

    /// <summary>Words, quoted identifiers (unquoted), string literals (kept quoted), numbers and single punctuation.</summary>
    private static List<string> Tokenize(string ddl)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < ddl.Length)
        {
            var c = ddl[i];
            if (char.IsWhiteSpace(c))
                i++;
            else if (c == '-' && i + 1 < ddl.Length && ddl[i + 1] == '-')
            {
                while (i < ddl.Length && ddl[i] != '\n')
                    i++;
            }
            else if (c == '/' && i + 1 < ddl.Length && ddl[i + 1] == '*')
            {
                var end = ddl.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? ddl.Length : end + 2;
            }
            else if (c is '"' or '\'' or '`')
            {
                var sb = new StringBuilder();
                i++;
                while (i < ddl.Length)
                {
                    if (ddl[i] == c && i + 1 < ddl.Length && ddl[i + 1] == c)
                    {
                        sb.Append(c);
                        i += 2;
                    }
                    else if (ddl[i] == c)
                    {
                        i++;
                        break;
                    }
                    else
                    {
                        sb.Append(ddl[i++]);
                    }
                }

                tokens.Add(c == '\'' ? $"'{sb}'" : sb.ToString());
            }
            else if (char.IsLetterOrDigit(c) || c is '_' or '$')
            {
                var start = i;
                while (i < ddl.Length && (char.IsLetterOrDigit(ddl[i]) || ddl[i] is '_' or '$'))
                    i++;
                tokens.Add(ddl[start..i]);
            }
            else
            {
                tokens.Add(c.ToString());
                i++;
            }
        }

        return tokens;
    }

    private sealed class TokenReader(IReadOnlyList<string> tokens)
    {
        private int _position;

        public bool AtEnd => _position >= tokens.Count;

        public string Current => AtEnd ? string.Empty : tokens[_position];

        public bool Peek(string token) => !AtEnd && tokens[_position] == token;

        public bool PeekWord(string word) => !AtEnd && string.Equals(tokens[_position], word, StringComparison.OrdinalIgnoreCase);

        public string Next() => tokens[_position++];

        public bool Take(string token)
        {
            if (!Peek(token))
                return false;
            _position++;
            return true;
        }

        /// <summary>Takes the words in order, or none of them.</summary>
        public bool TakeWords(params string[] words)
        {
            for (var k = 0; k < words.Length; k++)
            {
                if (_position + k >= tokens.Count || !string.Equals(tokens[_position + k], words[k], StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            _position += words.Length;
            return true;
        }

        /// <summary>Skips one token, or a whole parenthesised group.</summary>
        public void Skip()
        {
            if (!Peek("("))
            {
                _position++;
                return;
            }

            var depth = 0;
            do
            {
                if (Current == "(") depth++;
                else if (Current == ")") depth--;
                _position++;
            }
            while (!AtEnd && depth > 0);
        }

        public string? Identifier() => AtEnd || Current is "(" or ")" or "," ? null : Next();

        public (string? Schema, string? Name) QualifiedName()
        {
            var first = Identifier();
            if (first is null || !Take("."))
                return (null, first);
            return (first, Identifier());
        }

        /// <summary>The names inside the parentheses at the reader (e.g. <c>(a, b)</c>), past the closing one.</summary>
        public List<string> ParenthesizedNames() =>
            ListItems().Where(item => item.Count > 0).Select(item => item[0]).ToList();

        /// <summary>The comma-separated items inside the parentheses at the reader, past the closing one.</summary>
        public List<List<string>> ListItems()
        {
            var items = new List<List<string>>();
            if (Peek("("))
                _position++;
            var current = new List<string>();
            var depth = 0;
            while (!AtEnd)
            {
                var token = Next();
                if (token == "(")
                    depth++;
                else if (token == ")" && depth-- == 0)
                    break;
                if (token == "," && depth == 0)
                {
                    items.Add(current);
                    current = [];
                }
                else
                {
                    current.Add(token);
                }
            }

            if (current.Count > 0)
                items.Add(current);
            return items;
        }
    }

    private sealed class TableBuilder(string? schema, string name)
    {
        public string Name => name;

        public List<ColumnBuilder> Columns { get; } = [];

        public List<string> PrimaryKey { get; } = [];

        public List<ForeignKeyBuilder> ForeignKeys { get; } = [];

        public bool Matches(string? otherSchema, string? otherName) =>
            string.Equals(name, otherName, StringComparison.OrdinalIgnoreCase)
            && (otherSchema is null || schema is null || string.Equals(schema, otherSchema, StringComparison.OrdinalIgnoreCase));

        public TableSchema Build() => new()
        {
            Schema = schema,
            Name = name,
            Columns = Columns.Select(c => new ColumnSchema
            {
                Name = c.Name,
                DataType = c.DataType,
                IsNullable = c.IsNullable && !PrimaryKey.Contains(c.Name, StringComparer.OrdinalIgnoreCase),
                HasDefault = c.HasDefault,
                IsIdentity = c.IsIdentity,
                IsGenerated = c.IsGenerated,
                MaxLength = c.MaxLength,
            }).ToList(),
            PrimaryKey = PrimaryKey.ToList(),
            ForeignKeys = ForeignKeys.Select(f => new ForeignKeySchema
            {
                ConstraintName = f.Name,
                Columns = f.Columns,
                ReferencedSchema = f.ReferencedSchema,
                ReferencedTable = f.ReferencedTable,
                ReferencedColumns = f.ReferencedColumns,
            }).ToList(),
        };
    }

    private sealed class ColumnBuilder(string name, string dataType)
    {
        public string Name => name;
        public string DataType { get; set; } = dataType;
        public bool IsNullable { get; set; } = true;
        public bool HasDefault { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsGenerated { get; set; }
        public int? MaxLength { get; set; }
    }

    private sealed record ForeignKeyBuilder(string Name, List<string> Columns, string? ReferencedSchema, string ReferencedTable, List<string> ReferencedColumns);
}
