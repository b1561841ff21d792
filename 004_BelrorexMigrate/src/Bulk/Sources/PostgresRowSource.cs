using System.Runtime.CompilerServices;
using Npgsql;
using NpgsqlTypes;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>
/// Streams rows from a PostgreSQL database as ADO.NET name→value dictionaries — the shape BULK's
/// ViewDefinition evaluation (<see cref="ResourceRow.Columns"/> → FHIRPath <c>%row</c>) consumes without
/// boxing into typed objects.
/// </summary>
/// <remarks>
/// One connection per enumeration, released when the enumeration completes, faults, or is disposed — the
/// migration tool opens a fresh source per run. Rows are read one at a time, so a row is consumed before
/// the next one is read — never call <c>LINQ .ToList()</c>-style materialisation on the stream; transforms
/// consume row-by-row.
/// <para>
/// Connections come from the caller's connection STRING — SQL Server becomes a <c>Microsoft.Data.SqlClient</c>
/// source (<see cref="SqlServerRowSource"/>) behind the same <see cref="IRowSource"/> contract, so the
/// migration tool, the transforms and the outcome-recording pipeline run unchanged across both sources.
/// </para>
/// </remarks>
public sealed class PostgresRowSource : IRowSource
{
    private readonly string _connectionString;
    private readonly RowQuery _query;

    /// <param name="connectionString">An Npgsql connection string, e.g.
    /// "Host=...;Database=...;Username=...;Password=...". Never logged.</param>
    /// <param name="query">The SELECT shape; default selects every column of the source view.</param>
    public PostgresRowSource(string connectionString, RowQuery? query = null)
    {
        // Blank strings are refused at construction rather than at the first open.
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
        await using NpgsqlConnection connection = new(_connectionString);
        // The command is built before the connection opens, so an unsafe view name throws without
        // a round trip.
        await using NpgsqlCommand command = CreateCommand(connection, viewName, delta);

        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using NpgsqlDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        // Column names are read once per result set and reused for every row instead of being
        // fetched per row.
        int fieldCount = reader.FieldCount;
        string[] names = new string[fieldCount];

        for (int i = 0; i < fieldCount; i++)
        {
            names[i] = reader.GetName(i);
        }

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A fresh dictionary per row, since each yielded row is kept by the consumer; keys
            // ignore case so mappings match whatever casing the view reports.
            Dictionary<string, object?> columns = new(fieldCount, StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < fieldCount; i++)
            {
                // DBNull becomes null so consumers see a plain missing value rather than a
                // provider sentinel. Npgsql reads a date column as DateOnly; rows carry DateTime.
                object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                columns[names[i]] = value is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : value;
            }

            yield return new ResourceRow(viewName, columns);
        }
    }

    /// <summary>
    /// The command for one enumeration, exposed for test assertion. A delta bound is aligned to the
    /// microsecond precision of PostgreSQL <c>timestamptz</c>: a bound carrying sub-microsecond .NET ticks is
    /// moved up to the next whole microsecond. The comparison is <c>&gt;=</c>. With
    /// <see cref="RowQuery.SinceParameterName"/> in the query, <c>@since</c> is bound <c>timestamptz</c>,
    /// since Npgsql would otherwise send a boxed DateTime as <c>timestamp</c>.
    /// </summary>
    /// <exception cref="ArgumentException">Unsafe view name — refused before any connection is opened.</exception>
    internal NpgsqlCommand CreateCommand(NpgsqlConnection connection, string viewName, DeltaWindow? delta)
    {
        // The bound is taken as UTC so the timestamptz comparison does not depend on the offset
        // the window was built with.
        DateTime? since = delta?.Since.UtcDateTime;
        if (since is { } raw)
        {
            // Rounds up, never down: with 15 ticks past a whole microsecond, remainder is 5 and 5
            // ticks are added; rounding down would let the >= bound admit a row just before the
            // true watermark.
            long remainder = raw.Ticks % TimeSpan.TicksPerMicrosecond;
            if (remainder != 0L)
            {
                since = raw.AddTicks(TimeSpan.TicksPerMicrosecond - remainder);
            }
        }

        // The SQL text comes only from RowQuery; the delta bound travels as a parameter, never
        // spliced into the text.
        NpgsqlCommand command = new(_query.Compose(viewName, delta), connection);

        if (delta is not null)
        {
            // since is non-null here because it was set from delta whenever delta is non-null.
            command.Parameters.AddWithValue(RowQuery.SinceParameterName, NpgsqlDbType.TimestampTz, since!.Value);
        }

        return command;
    }
}
