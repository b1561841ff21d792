namespace Belrorex.Bridge.Contracts;

/// <summary>Body of <c>POST /migrate/connections/test</c>: the source connection string to probe.</summary>
public sealed record MigrateConnectionTestRequest
{
    /// <summary>Connection string of the source database (<c>Host=</c> for PostgreSQL, <c>Server=</c> for SQL Server).</summary>
    public string? Source { get; init; }
}
