/*
 * Supplies trend data points for one metric over a look-back span, either as daily aggregates or
 * as hourly points.
 */
namespace Belrorex.Loft.Trends;

public interface ITrendDataProvider
{
    Task<IReadOnlyList<TrendDataPoint>> GetDailyAggregatesAsync(
        TrendMetric metric,
        TimeSpan lookback,
        CancellationToken ct = default);

    Task<IReadOnlyList<TrendDataPoint>> GetHourlyDataPointsAsync(
        TrendMetric metric,
        TimeSpan lookback,
        CancellationToken ct = default);
}
