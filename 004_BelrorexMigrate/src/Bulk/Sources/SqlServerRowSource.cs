using System.Data;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>
/// Streams rows from a SQL Server database through <c>Microsoft.Data.SqlClient</c>, behind the same
/// <see cref="IRowSource"/> contract as <see cref="PostgresRowSource"/>: one connection per
/// enumeration, one row at a time, column names matched ignoring case and DBNull read as null.
/// </summary>
public sealed class SqlServerRowSource : IRowSource
{
    private readonly string _connectionString;
    private readonly RowQuery _query;

    /// <param name="connectionString">A SqlClient connection string, e.g. "Server=...;Database=...". Never logged.</param>
    /// <param name="query">The SELECT shape; default selects every column of the source view.</param>
    public SqlServerRowSource(string connectionString, RowQuery? query = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        _connectionString = connectionString;
        _query = query ?? new RowQuery();
    }

    /// <summary>Streams rows of <paramref name="viewName"/>, bounded by the optional delta window.</summary>
    /// <exception cref="ArgumentException">Unsafe view name — refused before any connection is opened.</exception>
    public async IAsyncEnumerable<ResourceRow> ReadAsync(
        string viewName,
        DeltaWindow? delta,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using SqlConnection connection = new(_connectionString);
        await using SqlCommand command = CreateCommand(connection, viewName, delta);

        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using SqlDataReader reader = await command
            .ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken)
            .ConfigureAwait(false);

        int fieldCount = reader.FieldCount;
        string[] names = new string[fieldCount];

        for (int i = 0; i < fieldCount; i++)
        {
            names[i] = reader.GetName(i);
        }

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            Dictionary<string, object?> columns = new(fieldCount, StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < fieldCount; i++)
            {
                columns[names[i]] = await reader.IsDBNullAsync(i, cancellationToken).ConfigureAwait(false)
                    ? null
                    : reader.GetValue(i);
            }

            yield return new ResourceRow(viewName, columns);
        }
    }

    /// <summary>
    /// The command for one enumeration. The delta bound travels as a <c>datetimeoffset</c>
    /// parameter; the SQL text comes only from <see cref="RowQuery"/>.
    /// </summary>
    internal SqlCommand CreateCommand(SqlConnection connection, string viewName, DeltaWindow? delta)
    {
        SqlCommand command = new(_query.Compose(viewName, delta), connection);

        if (delta is not null)
        {
            command.Parameters.Add(RowQuery.SinceParameterName, SqlDbType.DateTimeOffset).Value = delta.Since.ToUniversalTime();
        }

        return command;
    }
}
