using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Trends;

/// <summary>
/// Provides trend data for any site metric.
/// Extracts data from hourly metrics and groups by time period (hour or day).
/// </summary>
public class TrendDataProvider : ITrendDataProvider
{
    private readonly Belrorex.Loft.Metrics.ILoftMetricsStore _metricsStore;

    public TrendDataProvider(Belrorex.Loft.Metrics.ILoftMetricsStore metricsStore)
    {
        _metricsStore = metricsStore;
    }

    /// <summary>
    /// Gets daily aggregates for trend charts.
    /// </summary>
    public async Task<IReadOnlyList<TrendDataPoint>> GetDailyAggregatesAsync(
        TrendMetric metric,
        TimeSpan lookback,
        CancellationToken ct = default)
    {
        // The cancellation token is not passed to the store, so cancelling does not stop this
        // fetch.
        var buckets = await _metricsStore.GetHourlyMetricsAsync(lookback);
        
        // Group by date and aggregate
        var dailyData = buckets
            .GroupBy(b => b.Hour.Date)
            .OrderBy(g => g.Key)
            .Select(g => new TrendDataPoint(
                g.Key,
                g.Sum(b => ExtractMetric(b, metric))))
            .ToList();

        // For ErrorRate, calculate percentage
        if (metric == TrendMetric.ErrorRate)
        {
            // Daily error rate is recomputed from summed errors over summed messages, not the sum
            // of hourly rates. Example: 2 errors of 100 and 0 of 300 give 2/400 = 0.5%, while
            // summing hourly rates would give 2%.
            dailyData = buckets
                .GroupBy(b => b.Hour.Date)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    var totalMessages = g.Sum(b => b.MessagesProcessed);
                    var totalErrors = g.Sum(b => b.Errors);
                    // A day with no messages reports 0% rather than dividing by zero.
                    var errorRate = totalMessages > 0 ? (double)totalErrors / totalMessages * 100.0 : 0.0;
                    return new TrendDataPoint(g.Key, errorRate);
                })
                .ToList();
        }

        return dailyData;
    }

    /// <summary>
    /// Gets hourly data points for the look-back period.
    /// </summary>
    public async Task<IReadOnlyList<TrendDataPoint>> GetHourlyDataPointsAsync(
        TrendMetric metric,
        TimeSpan lookback,
        CancellationToken ct = default)
    {
        var buckets = await _metricsStore.GetHourlyMetricsAsync(lookback);

        if (metric == TrendMetric.ErrorRate)
        {
            // Calculate error rate per hour
            return buckets
                .OrderBy(b => b.Hour)
                .Select(b =>
                {
                    // An hour with no messages reports 0% instead of dividing by zero.
                    var errorRate = b.MessagesProcessed > 0
                        ? (double)b.Errors / b.MessagesProcessed * 100.0
                        : 0.0;
                    return new TrendDataPoint(b.Hour, errorRate);
                })
                .ToList();
        }

        // Points come back sorted by hour whatever order the store returns.
        return buckets
            .OrderBy(b => b.Hour)
            .Select(b => new TrendDataPoint(b.Hour, ExtractMetric(b, metric)))
            .ToList();
    }

    /// <summary>
    /// Extracts the metric value from an hourly bucket.
    /// </summary>
    private static double ExtractMetric(HourlyMetricsBucket bucket, TrendMetric metric)
    {
        return metric switch
        {
            TrendMetric.Volume => bucket.MessagesProcessed,
            TrendMetric.ErrorCount => bucket.Errors,
            TrendMetric.SuccessCount => bucket.Successes,
            TrendMetric.ErrorRate => bucket.MessagesProcessed > 0
                ? (double)bucket.Errors / bucket.MessagesProcessed * 100.0
                : 0.0,
            _ => bucket.MessagesProcessed
        };
    }
}
