namespace Belrorex.Loft.Analytics;

/// <summary>
/// Dashboard data returned by dashboard_basic template
/// </summary>
public record DashboardData
{
    /// Template name
    public required string Template { get; init; }

    /// Throughput time series (messages per interval)
    public required TimeSeriesResult ThroughputSeries { get; init; }

    /// Error time series (errors per interval)
    public required TimeSeriesResult ErrorSeries { get; init; }

    /// Processing time series (avg ms per interval)
    public required TimeSeriesResult LatencySeries { get; init; }

    /// Top 3 failing interfaces
    public required TopNResult TopFailing { get; init; }

    /// Summary (total messages, pass rate, etc.)
    public required FilteredResult Summary { get; init; }
}
