using System.Globalization;
using System.Text;

namespace Belrorex.Core.Infrastructure.Sql;

/// <summary>
/// Writes a plain-text SQL load script: header comments, an optional transaction, optional
/// <c>CREATE TABLE</c> statements, then multi-row <c>INSERT</c> statements per table. Tables are
/// loaded so that every table a foreign key points at comes before the table that holds the key.
/// Values are written as literals of the chosen dialect.
/// </summary>
public sealed class SqlScriptWriter : ISqlScriptWriter
{
    /// <inheritdoc />
    public async Task<Result<SqlScriptSummary>> WriteAsync(
        TextWriter writer,
        IReadOnlyList<SqlTableSpec> tables,
        Func<SqlTableSpec, CancellationToken, IAsyncEnumerable<SqlInsertRow>> rows,
        SqlScriptOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(options);

        if (options.BatchSize <= 0)
            return Failure("SQL_SCRIPT_BATCH_INVALID", "The batch size must be positive.");

        var ordered = OrderByDependencies(tables);
        if (ordered is null)
            return Failure("SQL_SCRIPT_CYCLE", "The tables' foreign keys form a cycle, so no load order exists.");

        var dialect = options.Dialect;
        foreach (var line in options.HeaderComments)
            await writer.WriteLineAsync(("-- " + line).AsMemory(), cancellationToken).ConfigureAwait(false);

        if (options.WrapInTransaction)
            await writer.WriteLineAsync(dialect == SqlDialect.SqlServer ? "BEGIN TRANSACTION;" : "BEGIN;").ConfigureAwait(false);

        if (options.IncludeDdl)
        {
            var referenced = tables
                .SelectMany(table => table.Columns)
                .Where(column => column.References is not null && column.ReferencesColumn is not null)
                .Select(column => (column.References!, column.ReferencesColumn!))
                .ToHashSet();
            foreach (var table in ordered)
                await writer.WriteLineAsync(CreateTable(table, referenced, dialect).AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        var rowsPerTable = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var insertHead = $"INSERT INTO {Quote(table.Name, dialect)} ({string.Join(", ", table.Columns.Select(column => Quote(column.Name, dialect)))}) VALUES";
            var batch = new List<string>(Math.Min(options.BatchSize, 1024));
            long count = 0;

            await foreach (var row in rows(table, cancellationToken).WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                if (row.Values.Count != table.Columns.Count)
                    return Failure("SQL_SCRIPT_ROW_SHAPE", $"A row for table '{table.Name}' has {row.Values.Count} values for {table.Columns.Count} columns.");

                var literals = new string[row.Values.Count];
                for (var i = 0; i < literals.Length; i++)
                {
                    var column = table.Columns[i];
                    var value = row.Values[i];
                    if (value is null && column.NotNull)
                        return Failure("SQL_SCRIPT_NULL_VALUE", $"Column '{table.Name}.{column.Name}' is NOT NULL but a row has no value for it.");
                    literals[i] = Literal(value, column.Type, dialect);
                }

                batch.Add("(" + string.Join(", ", literals) + ")");
                count++;
                if (batch.Count >= options.BatchSize)
                {
                    await WriteInsertAsync(writer, insertHead, batch, cancellationToken).ConfigureAwait(false);
                    batch.Clear();
                }
            }

            if (batch.Count > 0)
                await WriteInsertAsync(writer, insertHead, batch, cancellationToken).ConfigureAwait(false);
            rowsPerTable[table.Name] = count;
        }

        if (options.WrapInTransaction)
            await writer.WriteLineAsync(dialect == SqlDialect.SqlServer ? "COMMIT TRANSACTION;" : "COMMIT;").ConfigureAwait(false);
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);

        return Result<SqlScriptSummary>.Success(new SqlScriptSummary
        {
            RowsPerTable = rowsPerTable,
            TableOrder = ordered.Select(table => table.Name).ToArray(),
        });
    }

    /// <summary>
    /// Orders tables so that each comes after every other table its columns reference, keeping the
    /// given order among tables that are ready together. Returns null on a cycle.
    /// </summary>
    private static List<SqlTableSpec>? OrderByDependencies(IReadOnlyList<SqlTableSpec> tables)
    {
        var names = tables.Select(table => table.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var remaining = tables.ToList();
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<SqlTableSpec>(tables.Count);
        while (remaining.Count > 0)
        {
            var ready = remaining.FirstOrDefault(table => table.Columns.All(column =>
                column.References is null ||
                string.Equals(column.References, table.Name, StringComparison.OrdinalIgnoreCase) ||
                !names.Contains(column.References) ||
                placed.Contains(column.References)));
            if (ready is null)
                return null;
            ordered.Add(ready);
            placed.Add(ready.Name);
            remaining.Remove(ready);
        }

        return ordered;
    }

    private static string CreateTable(SqlTableSpec table, HashSet<(string Table, string Column)> referenced, SqlDialect dialect)
    {
        var lines = new List<string>();
        foreach (var column in table.Columns)
        {
            var isKey = referenced.Contains((table.Name, column.Name));
            var definition = new StringBuilder()
                .Append("    ").Append(Quote(column.Name, dialect)).Append(' ')
                .Append(TypeName(column.Type, dialect, isKey || column.References is not null));
            if (column.NotNull || isKey) definition.Append(" NOT NULL");
            else if (column.Nullable) definition.Append(" NULL");
            if (isKey) definition.Append(" PRIMARY KEY");
            if (column.References is not null && column.ReferencesColumn is not null)
                definition.Append(" REFERENCES ").Append(Quote(column.References, dialect))
                    .Append(" (").Append(Quote(column.ReferencesColumn, dialect)).Append(')');
            lines.Add(definition.ToString());
        }

        return $"CREATE TABLE {Quote(table.Name, dialect)} ({Environment.NewLine}{string.Join("," + Environment.NewLine, lines)}{Environment.NewLine});";
    }

    private static string TypeName(SqlColumnType type, SqlDialect dialect, bool keyed) => (type, dialect) switch
    {
        (SqlColumnType.Text, SqlDialect.SqlServer) => keyed ? "nvarchar(450)" : "nvarchar(max)",
        (SqlColumnType.Timestamp, SqlDialect.SqlServer) => "datetimeoffset(7)",
        (SqlColumnType.Json, SqlDialect.SqlServer) => "nvarchar(max)",
        (SqlColumnType.Timestamp, _) => "timestamptz",
        (SqlColumnType.Json, _) => "jsonb",
        _ => "text",
    };

    private static string Quote(string identifier, SqlDialect dialect) => dialect == SqlDialect.SqlServer
        ? "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]"
        : "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static string Literal(object? value, SqlColumnType type, SqlDialect dialect)
    {
        string text;
        switch (value)
        {
            case null:
                return "NULL";
            case bool flag:
                return dialect == SqlDialect.SqlServer ? (flag ? "1" : "0") : (flag ? "TRUE" : "FALSE");
            case DateTime instant:
                text = new DateTimeOffset(instant.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(instant, DateTimeKind.Utc) : instant)
                    .ToString("yyyy-MM-dd HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
                break;
            case DateTimeOffset offsetInstant:
                text = offsetInstant.ToString("yyyy-MM-dd HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
                break;
            case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            default:
                text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                break;
        }

        var quoted = "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";
        return dialect == SqlDialect.SqlServer
            ? "N" + quoted
            : type == SqlColumnType.Json ? quoted + "::jsonb" : quoted;
    }

    private static Task WriteInsertAsync(TextWriter writer, string insertHead, List<string> batch, CancellationToken cancellationToken) =>
        writer.WriteLineAsync((insertHead + Environment.NewLine + string.Join("," + Environment.NewLine, batch) + ";").AsMemory(), cancellationToken);

    private static Result<SqlScriptSummary> Failure(string code, string message) =>
        Result<SqlScriptSummary>.Failure(Error.Create(code, message));
}
