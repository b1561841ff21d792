namespace Belrorex.Core.Infrastructure.Sql;

/// <summary>Renders tables and their rows as a SQL load script.</summary>
public interface ISqlScriptWriter
{
    /// <summary>
    /// Writes the script to <paramref name="writer"/>, loading the tables in foreign-key order and
    /// asking <paramref name="rows"/> for each table's rows as it is reached.
    /// </summary>
    Task<Result<SqlScriptSummary>> WriteAsync(
        TextWriter writer,
        IReadOnlyList<SqlTableSpec> tables,
        Func<SqlTableSpec, CancellationToken, IAsyncEnumerable<SqlInsertRow>> rows,
        SqlScriptOptions options,
        CancellationToken cancellationToken);
}
