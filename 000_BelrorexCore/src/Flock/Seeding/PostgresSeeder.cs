using System.Text;
using Belrorex.Flock.Core;
using Belrorex.Flock.Core.Model;
using Belrorex.Flock.Output;
using Npgsql;
using NpgsqlTypes;

namespace Belrorex.Flock.Seeding;

/// <summary>
/// Writes a seed plan into PostgreSQL with parameterised inserts in one transaction, recording each
/// written row's key in the ledger; prints a plan as SQL for a dry run; checks foreign keys; and
/// cleans up by deleting exactly the rows the ledger names, children before parents.
/// </summary>
public static class PostgresSeeder
{
    private const int BatchSize = 500;

    /// <summary>How many existing keys are read for a parent the seed does not write.</summary>
    public const int ExistingKeyLimit = 1000;

    /// <summary>Reads the target rows a plan for <paramref name="tables"/> needs: existing parent keys and integer key bases.</summary>
    public static async Task<SeedTargetState> ReadTargetStateAsync(NpgsqlConnection connection, IReadOnlyList<TableSchema> tables, DatabaseSchema target, CancellationToken cancellationToken = default)
    {
        var existing = new Dictionary<string, IReadOnlyList<object?[]>>();
        foreach (var table in tables)
        {
            foreach (var fk in table.ForeignKeys)
            {
                var parent = target.Tables.FirstOrDefault(t => t.IsTarget(fk));
                var inSelection = tables.Any(t => ReferenceEquals(t, parent) || (parent is not null && t.QualifiedName == parent.QualifiedName));
                if (parent is null || (inSelection && parent.Classification != TableClassifier.Reference && parent.PrimaryKey.Count > 0))
                    continue;

                var columns = string.Join(", ", fk.ReferencedColumns.Select(SqlNames.Quote));
                var notNull = string.Join(" AND ", fk.ReferencedColumns.Select(c => SqlNames.Quote(c) + " IS NOT NULL"));
                await using var command = new NpgsqlCommand(
                    $"SELECT DISTINCT {columns} FROM {SqlNames.Table(parent)} WHERE {notNull} ORDER BY {columns} LIMIT $1", connection);
                command.Parameters.Add(new NpgsqlParameter { Value = ExistingKeyLimit });
                var rows = new List<object?[]>();
                await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        var values = new object?[reader.FieldCount];
                        reader.GetValues(values!);
                        rows.Add(values);
                    }
                }

                existing[SeedTargetState.KeyOf(table.QualifiedName, fk.ConstraintName)] = rows;
            }
        }

        var keyBase = new Dictionary<string, long>();
        foreach (var table in tables)
        {
            if (table.PrimaryKey.Count != 1 || table.FindColumn(table.PrimaryKey[0]) is not { IsIdentity: false } key || !ColumnValues.IsInteger(key))
                continue;
            await using var command = new NpgsqlCommand($"SELECT COALESCE(MAX({SqlNames.Quote(key.Name)}), 0)::bigint FROM {SqlNames.Table(table)}", connection);
            keyBase[table.QualifiedName.ToLowerInvariant()] = (long)(await command.ExecuteScalarAsync(cancellationToken))!;
        }

        return new SeedTargetState(existing, keyBase);
    }

    /// <summary>The plan as the SQL a seed would run, with literal values; keys the database assigns print as <c>:table[row].column</c>.</summary>
    public static string RenderSql(SeedPlan plan)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"-- Flock seed: {plan.TotalRows} rows into {plan.Tables.Count} tables.");
        sb.AppendLine("-- :table[n].column stands for the key the database assigns to row n of that table on insert.");
        foreach (var warning in plan.Warnings)
            sb.AppendLine("-- " + warning);
        foreach (var table in plan.Tables)
        {
            sb.AppendLine();
            sb.AppendLine($"-- {table.Table.QualifiedName}: {table.Rows.Count} rows");
            var into = $"INSERT INTO {SqlNames.Table(table.Table)}";
            foreach (var row in table.Rows)
            {
                sb.Append(into);
                if (table.Columns.Count == 0)
                    sb.AppendLine(" DEFAULT VALUES;");
                else
                    sb.Append(" (").Append(string.Join(", ", table.Columns.Select(SqlNames.Quote))).Append(") VALUES (")
                        .Append(string.Join(", ", row.Values.Select(v => ColumnValues.Literal(v, plan.Tables)))).AppendLine(");");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Inserts every planned row in one transaction and adds the written keys to the ledger as run
    /// <paramref name="runId"/>; the transaction commits only once the ledger holds them.
    /// </summary>
    public static async Task<IReadOnlyList<TableRowCount>> SeedAsync(NpgsqlConnection connection, SeedPlan plan, SeedLedger ledger, string connectionString, string runId, CancellationToken cancellationToken = default)
    {
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var returned = new List<List<Dictionary<string, object?>>>();
        var ledgerTables = new List<SeedLedgerTable>();
        var counts = new List<TableRowCount>();

        foreach (var table in plan.Tables)
        {
            var keyColumns = table.Table.PrimaryKey.ToList();
            var readBack = table.Returned.ToList();
            var returning = string.Join(", ", keyColumns.Select(c => SqlNames.Quote(c) + "::text").Concat(readBack.Select(SqlNames.Quote)));
            var columns = table.Columns.Select(c => table.Table.FindColumn(c)!).ToList();
            var insert = table.Columns.Count == 0
                ? $"INSERT INTO {SqlNames.Table(table.Table)} DEFAULT VALUES RETURNING {returning}"
                : $"INSERT INTO {SqlNames.Table(table.Table)} ({string.Join(", ", table.Columns.Select(SqlNames.Quote))}) VALUES ({string.Join(", ", table.Columns.Select((_, i) => "$" + (i + 1)))}) RETURNING {returning}";

            var tableReturned = new List<Dictionary<string, object?>>();
            var keys = new List<List<string>>();
            foreach (var chunk in table.Rows.Chunk(BatchSize))
            {
                await using var batch = new NpgsqlBatch(connection, transaction);
                foreach (var row in chunk)
                {
                    var command = new NpgsqlBatchCommand(insert);
                    for (var i = 0; i < columns.Count; i++)
                        command.Parameters.Add(Parameter(Resolve(row.Values[i], returned), columns[i]));
                    batch.BatchCommands.Add(command);
                }

                await using var reader = await batch.ExecuteReaderAsync(cancellationToken);
                do
                {
                    if (!await reader.ReadAsync(cancellationToken))
                        continue;
                    keys.Add(keyColumns.Select((_, i) => reader.GetString(i)).ToList());
                    tableReturned.Add(readBack.Select((c, i) => (c, reader.GetValue(keyColumns.Count + i)))
                        .ToDictionary(x => x.c, x => (object?)x.Item2, StringComparer.OrdinalIgnoreCase));
                }
                while (await reader.NextResultAsync(cancellationToken));
            }

            returned.Add(tableReturned);
            ledgerTables.Add(new SeedLedgerTable(table.Table.Schema, table.Table.Name, keyColumns, keys));
            counts.Add(new TableRowCount(table.Table.QualifiedName, keys.Count));
        }

        await ledger.AppendAsync(connectionString, new SeedLedgerRun(runId, DateTime.UtcNow, ledgerTables), cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return counts;
    }

    /// <summary>Counts, for each foreign key of <paramref name="tables"/>, the rows whose key points at no row.</summary>
    public static async Task<IReadOnlyList<FkIntegrityCheck>> CheckIntegrityAsync(NpgsqlConnection connection, IEnumerable<TableSchema> tables, CancellationToken cancellationToken = default)
    {
        var checks = new List<FkIntegrityCheck>();
        foreach (var table in tables)
        {
            foreach (var fk in table.ForeignKeys)
            {
                var parent = SqlNames.Table(fk.ReferencedSchema, fk.ReferencedTable);
                var notNull = string.Join(" AND ", fk.Columns.Select(c => "c." + SqlNames.Quote(c) + " IS NOT NULL"));
                var join = string.Join(" AND ", fk.Columns.Zip(fk.ReferencedColumns).Select(p => $"p.{SqlNames.Quote(p.Second)} = c.{SqlNames.Quote(p.First)}"));
                await using var command = new NpgsqlCommand(
                    $"SELECT count(*) FROM {SqlNames.Table(table)} c WHERE {notNull} AND NOT EXISTS (SELECT 1 FROM {parent} p WHERE {join})", connection);
                var violations = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
                checks.Add(new FkIntegrityCheck(fk.ConstraintName, table.QualifiedName, fk.ReferencedTable, violations == 0, violations));
            }
        }

        return checks;
    }

    /// <summary>Deletes every row the ledger holds for the target, newest seed first and children before parents, then empties the ledger.</summary>
    public static async Task<int> CleanupAsync(NpgsqlConnection connection, SeedLedger ledger, string connectionString, CancellationToken cancellationToken = default)
    {
        var runs = await ledger.ReadAsync(connectionString, cancellationToken);
        var deleted = 0;
        await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
        {
            foreach (var run in Enumerable.Reverse(runs))
            {
                foreach (var table in Enumerable.Reverse(run.Tables))
                {
                    if (table.Keys.Count == 0)
                        continue;
                    var name = SqlNames.Table(table.Schema, table.Table);
                    var columns = string.Join(", ", table.KeyColumns.Select(c => SqlNames.Quote(c) + "::text"));
                    var arrays = string.Join(", ", table.KeyColumns.Select((_, i) => $"${i + 1}::text[]"));
                    await using var command = new NpgsqlCommand($"DELETE FROM {name} WHERE ({columns}) IN (SELECT * FROM unnest({arrays}))", connection, transaction);
                    for (var i = 0; i < table.KeyColumns.Count; i++)
                        command.Parameters.Add(new NpgsqlParameter { Value = table.Keys.Select(k => k[i]).ToArray() });
                    deleted += await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            await transaction.CommitAsync(cancellationToken);
        }

        ledger.Clear(connectionString);
        return deleted;
    }

    private static object? Resolve(object? value, List<List<Dictionary<string, object?>>> returned) =>
        value is KeyRef key ? returned[key.Table][key.Row][key.Column] : value;

    private static NpgsqlParameter Parameter(object? value, ColumnSchema column)
    {
        var parameter = new NpgsqlParameter { Value = value ?? DBNull.Value };
        if (value is string && !ColumnValues.IsText(column))
            parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
        return parameter;
    }
}
