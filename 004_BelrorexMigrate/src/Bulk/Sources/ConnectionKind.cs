namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>The database engine a connection string addresses.</summary>
public enum ConnectionKind
{
    /// <summary>Neither engine's keywords were found.</summary>
    Unknown,

    /// <summary>PostgreSQL (Npgsql <c>Host=</c> keyword).</summary>
    Postgres,

    /// <summary>SQL Server (<c>Server=</c> or <c>Data Source=</c> keyword).</summary>
    SqlServer,
}
