using Belrorex.Core;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// Provides time-series, top-N, and filtered query capabilities against loft_observations
/// and related tables. Queries route to TimescaleDB hypertables for hour/day/month buckets
/// when available, and fall back to direct observations queries otherwise.
/// </summary>
public interface IAnalyticsQueryEngine
{
    /// <summary>
    /// Returns time-bucketed observation counts with value aggregations and moving averages.
    /// </summary>
    Task<Result<TimeSeriesResult>> QueryTimeSeriesAsync(
        TimeSeriesQuery query,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the top N entities ranked by a dimension with trend direction.
    /// </summary>
    Task<Result<TopNResult>> QueryTopNAsync(
        TopNQuery query,
        CancellationToken ct = default);

    /// <summary>
    /// Returns items matching dynamic filter criteria with keyset pagination.
    /// </summary>
    Task<Result<FilteredResult>> QueryFilteredAsync(
        FilterQuery query,
        CancellationToken ct = default);

    /// <summary>
    /// Returns a unified snapshot of platform health KPIs.
    /// </summary>
    Task<Result<DashboardData>> GetDashboardAsync(
        string template,
        DateTimeOffset since,
        DateTimeOffset until,
        Guid? orgId = null,
        CancellationToken ct = default);
}
