/*
 * Carries a snapshot of message-processing counters as two immutable records: MetricsResponse
 * holds running totals, timestamps and uptime, and nests a list of HourlyBucketResponse entries
 * with per-hour counts.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Observability metrics response.
/// </summary>
public record MetricsResponse
{
    public required long TotalMessagesProcessed { get; init; }
    public required long TotalErrors { get; init; }
    public required long TotalSuccesses { get; init; }
    public required double ErrorRate { get; init; }
    public DateTime? LastMessageAt { get; init; }
    public DateTime? LastErrorAt { get; init; }
    public DateTime StartedAt { get; init; }
    public double UptimeSeconds { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an omitted breakdown is never null.
    /// </summary>
    public List<HourlyBucketResponse> HourlyBreakdown { get; init; } = [];
}

/// <summary>
/// Hourly bucket of message counts.
/// </summary>
public record HourlyBucketResponse
{
    public required string Hour { get; init; }
    public required long MessagesProcessed { get; init; }
    public required long Errors { get; init; }
    public required long Successes { get; init; }
}
