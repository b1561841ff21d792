namespace Belrorex.Loft.Analytics;

/// <summary>
/// Parameters for a time-series analytics query.
/// </summary>
public record TimeSeriesQuery
{
    /// <summary>Constrain to one interface, or null for all.</summary>
    public Guid? InterfaceId { get; init; }

    /// <summary>Constrain to the interfaces of one organization, or null for all.</summary>
    public Guid? OrgId { get; init; }

    /// <summary>Start of the time window (UTC).</summary>
    public DateTimeOffset Since { get; init; }

    /// <summary>End of the time window (UTC).</summary>
    public DateTimeOffset Until { get; init; }

    /// <summary>Aggregation bucket: "1m" | "5m" | "15m" | "1h" | "1d".</summary>
    public string Granularity { get; init; } = "1h";

    /// <summary>Metric to aggregate: "messages_total" | "messages_failed" | "throughput" | "p95_latency".</summary>
    public string Metric { get; init; } = "messages_total";
}

/// <summary>
/// One bucketed data point in a time-series result.
/// </summary>
public record TimeSeriesDataPoint
{
    public DateTimeOffset Bucket { get; init; }
    /// <summary>
    /// One double carries every metric, from counts to latency.
    /// </summary>
    public double Value { get; init; }
}

/// <summary>
/// The result of a time-series analytics query.
/// </summary>
public record TimeSeriesResult
{
    /// <summary>
    /// Metric and Granularity are plain strings, so nothing here checks them against the values
    /// listed on the query.
    /// </summary>
    public required string Metric { get; init; }
    public required string Granularity { get; init; }
    public required IReadOnlyList<TimeSeriesDataPoint> DataPoints { get; init; }
    /// <summary>
    /// Since and Until must be set when the result is built, so every result states the window it
    /// covers.
    /// </summary>
    public required DateTimeOffset Since { get; init; }
    public required DateTimeOffset Until { get; init; }
}
