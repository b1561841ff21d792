using Belrorex.Loft.Analytics;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Dashboard overview data combining fleet health, trends, and top-N metrics.
/// </summary>
public record DashboardResponse
{
    /// <summary>Current fleet health summary.</summary>
    public required FleetHealthSummary Summary { get; init; }

    /// <summary>Average throughput over time (msg/s).</summary>
    public required TimeSeriesResult ThroughputSeries { get; init; }

    /// <summary>Average error rate over time.</summary>
    public required TimeSeriesResult ErrorSeries { get; init; }

    /// <summary>Top 5 failing endpoints by error rate.</summary>
    public required IReadOnlyList<TopNItem> TopFailing { get; init; }

    /// <summary>Recent alerts (last 5 by creation time).</summary>
    public required IReadOnlyList<AlertResponse> RecentAlerts { get; init; }
}
