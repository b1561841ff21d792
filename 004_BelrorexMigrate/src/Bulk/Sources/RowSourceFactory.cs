namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>
/// Default <see cref="IRowSourceFactory"/>: detects the engine from the connection STRING — a <c>Host=</c>
/// key ⇒ PostgreSQL (Npgsql keyword), a <c>Server=</c>/<c>Data Source=</c> key ⇒ SQL Server (Microsoft keyword) —
/// and returns the matching source.
/// </summary>
public sealed class RowSourceFactory : IRowSourceFactory
{
    private readonly RowQuery _query;

    public RowSourceFactory(RowQuery? query = null)
    {
        // One RowQuery is shared by every source this factory creates, so both engines get the
        // same query shape.
        _query = query ?? new RowQuery();
    }

    /// <inheritdoc />
    public IRowSource Create(string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        return DetectKind(connectionString) switch
        {
            ConnectionKind.Postgres => new PostgresRowSource(connectionString, _query),
            ConnectionKind.SqlServer => new SqlServerRowSource(connectionString, _query),
            _ => throw new ArgumentException(
                "Unable to detect database driver from connection string. Use Host=... for PostgreSQL or Server=.../Data Source=... for SQL Server.",
                nameof(connectionString)),
        };
    }

    /// <summary>Classifies a connection string by its NAMED vendor keyword (Host= ⇒ PostgreSQL; Server=/Data Source= ⇒ SQL Server).</summary>
    public static ConnectionKind DetectKind(string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // Lowercasing makes keyword matching case-insensitive, as both drivers accept any keyword
        // casing.
        string lowered = connectionString.ToLowerInvariant();

        // Host= is checked first, so a string carrying both Host= and Server= is treated as
        // PostgreSQL.
        if (lowered.Contains("host=", StringComparison.Ordinal))
        {
            return ConnectionKind.Postgres;
        }

        // This is a substring match, so any key ending in server= or data source= also selects SQL
        // Server.
        if (lowered.Contains("server=", StringComparison.Ordinal)
            || lowered.Contains("data source=", StringComparison.Ordinal))
        {
            return ConnectionKind.SqlServer;
        }

        // Unknown is returned rather than thrown so Create can raise an error naming both accepted
        // keywords.
        return ConnectionKind.Unknown;
    }
}
