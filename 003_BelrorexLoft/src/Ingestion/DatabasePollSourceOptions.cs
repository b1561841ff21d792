/*
 * Immutable settings for polling a database table for content to ingest: connection, table and
 * column names, status values, batch size and poll interval, with defaults for the optional ones.
 */
namespace Belrorex.Loft.Ingestion;

public record DatabasePollSourceOptions
{
    public required string ConnectionString { get; init; }
    /// <summary>
    /// Unlike the required members, Provider may be omitted, leaving it at its type's default
    /// value.
    /// </summary>
    public DatabaseProvider Provider { get; init; }
    public required string Table { get; init; }
    public required string ContentColumn { get; init; }
    public string PrimaryKeyColumn { get; init; } = "id";
    public string? StatusColumn { get; init; }
    public string ProcessedValue { get; init; } = "PROCESSED";
    public string PendingValue { get; init; } = "PENDING";
    public int BatchSize { get; init; } = 50;
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(30);
    public string InterfaceId { get; init; } = "database-default";
}
