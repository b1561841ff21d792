using Belrorex.Flock.Core.Model;
using Npgsql;

namespace Belrorex.Flock.Core;

/// <summary>
/// Reads the tables, columns, primary keys and foreign keys of a PostgreSQL database from
/// information_schema, leaving out the system schemas. Tables come out classified.
/// </summary>
public static class PostgresSchemaIntrospector
{
    private const string SystemSchemas = "('pg_catalog', 'information_schema')";

    /// <summary>Introspects the database <paramref name="connection"/> is open on.</summary>
    public static async Task<DatabaseSchema> IntrospectAsync(NpgsqlConnection connection, CancellationToken cancellationToken = default)
    {
        var columns = new Dictionary<(string, string), List<ColumnSchema>>();
        await using (var command = new NpgsqlCommand(
            $"""
            SELECT c.table_schema, c.table_name, c.column_name, c.data_type, c.is_nullable, c.column_default,
                   c.is_identity, c.is_generated, c.character_maximum_length
            FROM information_schema.columns c
            JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name
            WHERE t.table_type = 'BASE TABLE' AND c.table_schema NOT IN {SystemSchemas} AND c.table_schema NOT LIKE 'pg_toast%'
            ORDER BY c.table_schema, c.table_name, c.ordinal_position
            """, connection))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var key = (reader.GetString(0), reader.GetString(1));
                if (!columns.TryGetValue(key, out var list))
                    columns[key] = list = [];
                var columnDefault = reader.IsDBNull(5) ? null : reader.GetString(5);
                list.Add(new ColumnSchema
                {
                    Name = reader.GetString(2),
                    DataType = reader.GetString(3).ToLowerInvariant(),
                    IsNullable = reader.GetString(4) == "YES",
                    HasDefault = columnDefault is not null,
                    IsIdentity = reader.GetString(6) == "YES"
                        || (columnDefault?.StartsWith("nextval(", StringComparison.OrdinalIgnoreCase) ?? false),
                    IsGenerated = !reader.IsDBNull(7) && reader.GetString(7) == "ALWAYS",
                    MaxLength = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                });
            }
        }

        var primaryKeys = new Dictionary<(string, string), List<string>>();
        await using (var command = new NpgsqlCommand(
            $"""
            SELECT tc.table_schema, tc.table_name, kcu.column_name
            FROM information_schema.table_constraints tc
            JOIN information_schema.key_column_usage kcu
              ON kcu.constraint_schema = tc.constraint_schema AND kcu.constraint_name = tc.constraint_name
             AND kcu.table_schema = tc.table_schema AND kcu.table_name = tc.table_name
            WHERE tc.constraint_type = 'PRIMARY KEY' AND tc.table_schema NOT IN {SystemSchemas}
            ORDER BY tc.table_schema, tc.table_name, kcu.ordinal_position
            """, connection))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var key = (reader.GetString(0), reader.GetString(1));
                if (!primaryKeys.TryGetValue(key, out var list))
                    primaryKeys[key] = list = [];
                list.Add(reader.GetString(2));
            }
        }

        var foreignKeys = new Dictionary<(string, string), List<ForeignKeySchema>>();
        await using (var command = new NpgsqlCommand(
            $"""
            SELECT kcu.table_schema, kcu.table_name, kcu.constraint_name, kcu.column_name,
                   ukcu.table_schema, ukcu.table_name, ukcu.column_name
            FROM information_schema.referential_constraints rc
            JOIN information_schema.key_column_usage kcu
              ON kcu.constraint_schema = rc.constraint_schema AND kcu.constraint_name = rc.constraint_name
            JOIN information_schema.key_column_usage ukcu
              ON ukcu.constraint_schema = rc.unique_constraint_schema AND ukcu.constraint_name = rc.unique_constraint_name
             AND ukcu.ordinal_position = kcu.position_in_unique_constraint
            WHERE kcu.table_schema NOT IN {SystemSchemas}
            ORDER BY kcu.table_schema, kcu.table_name, kcu.constraint_name, kcu.ordinal_position
            """, connection))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            var rows = new List<(string Schema, string Table, string Constraint, string Column, string RefSchema, string RefTable, string RefColumn)>();
            while (await reader.ReadAsync(cancellationToken))
                rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetString(4), reader.GetString(5), reader.GetString(6)));

            foreach (var group in rows.GroupBy(r => (r.Schema, r.Table, r.Constraint)))
            {
                var first = group.First();
                if (!foreignKeys.TryGetValue((first.Schema, first.Table), out var list))
                    foreignKeys[(first.Schema, first.Table)] = list = [];
                list.Add(new ForeignKeySchema
                {
                    ConstraintName = first.Constraint,
                    Columns = group.Select(r => r.Column).ToList(),
                    ReferencedSchema = first.RefSchema,
                    ReferencedTable = first.RefTable,
                    ReferencedColumns = group.Select(r => r.RefColumn).ToList(),
                });
            }
        }

        var tables = columns
            .OrderBy(e => e.Key.Item1, StringComparer.Ordinal).ThenBy(e => e.Key.Item2, StringComparer.Ordinal)
            .Select(e => new TableSchema
            {
                Schema = e.Key.Item1,
                Name = e.Key.Item2,
                Columns = e.Value,
                PrimaryKey = primaryKeys.GetValueOrDefault(e.Key) ?? [],
                ForeignKeys = foreignKeys.GetValueOrDefault(e.Key) ?? [],
            })
            .ToList();

        return TableClassifier.Classify(new DatabaseSchema
        {
            Provider = FlockProvider.Postgres,
            Database = connection.Database,
            IntrospectedAt = DateTime.UtcNow,
            Tables = tables,
        });
    }
}
