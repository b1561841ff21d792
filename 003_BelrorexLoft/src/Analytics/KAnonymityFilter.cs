namespace Belrorex.Loft.Analytics;

/// <summary>
/// K-anonymity filter for analytics result sets.
/// Suppresses (removes) data points with fewer than K samples to prevent
/// de-identification of individual patients or transactions.
/// </summary>
public sealed class KAnonymityFilter
{
    private readonly int _minK;

    /// <summary>
    /// K must be at least 1; a K of 1 keeps every point whose count is 1 or more.
    /// </summary>
    public KAnonymityFilter(int minK = 5)
    {
        if (minK < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minK), "K-anonymity threshold must be at least 1");
        }

        _minK = minK;
    }

    /// <summary>Gets the configured minimum cell size (K threshold).</summary>
    public int MinK => _minK;

    /// <summary>
    /// Applies k-anonymity to a TimeSeriesResult.
    /// Data points with Value &lt; MinK are suppressed (removed from the result).
    /// </summary>
    public TimeSeriesResult Apply(TimeSeriesResult result, string metric)
    {
        // Non-count metrics such as averages pass through unfiltered by this overload; use the
        // sample-count overload for those.
        if (!IsCountMetric(metric))
        {
            return result;
        }

        var filtered = result.DataPoints
            .Where(dp => dp.Value >= _minK)
            .ToList();

        return new TimeSeriesResult
        {
            Metric = result.Metric,
            Granularity = result.Granularity,
            DataPoints = filtered,
            Since = result.Since,
            Until = result.Until,
        };
    }

    /// <summary>
    /// Applies k-anonymity to a TimeSeriesResult using a separate sample count.
    /// Use when the value metric (e.g. avg_processing_ms) is not a count but you
    /// need to filter by a corresponding message count per data point.
    /// </summary>
    public TimeSeriesResult Apply(TimeSeriesResult result, IReadOnlyList<long> sampleCounts)
    {
        // When the counts don't line up one-to-one with the data points, the result is returned
        // unfiltered instead of throwing.
        if (sampleCounts.Count != result.DataPoints.Count)
        {
            return result;
        }

        var filtered = result.DataPoints
            .Zip(sampleCounts)
            .Where(pair => pair.Second >= _minK)
            .Select(pair => pair.First)
            .ToList();

        return new TimeSeriesResult
        {
            Metric = result.Metric,
            Granularity = result.Granularity,
            DataPoints = filtered,
            Since = result.Since,
            Until = result.Until,
        };
    }

    /// <summary>
    /// Applies k-anonymity to a TopNResult.
    /// Suppresses ranked items below the threshold and re-ranks remaining items.
    /// </summary>
    public TopNResult Apply(TopNResult result)
    {
        if (!IsCountMetric(result.Metric))
        {
            return result;
        }

        // Ranks are renumbered after suppression; for example, if items ranked 1, 2 and 3 have
        // values 9, 3 and 7 with K=5, the result is ranks 1 and 2 with values 9 and 7. N is kept
        // as requested, even if fewer items remain.
        var filtered = result.Items
            .Where(item => item.Value >= _minK)
            .Select((item, idx) => new TopNItem
            {
                InterfaceId = item.InterfaceId,
                InterfaceName = item.InterfaceName,
                Value = item.Value,
                Rank = idx + 1,
            })
            .ToList();

        return new TopNResult
        {
            Metric = result.Metric,
            N = result.N,
            Items = filtered,
        };
    }

    /// <summary>
    /// Applies k-anonymity to a FilteredResult.
    /// Suppresses rows with MessagesTotal below the threshold.
    /// </summary>
    public FilteredResult Apply(FilteredResult result)
    {
        // This overload always filters by MessagesTotal, and TotalCount then reflects only the
        // rows that remain, not the original total.
        var filtered = result.Rows
            .Where(row => row.MessagesTotal >= _minK)
            .ToList();

        return new FilteredResult
        {
            Rows = filtered,
            TotalCount = filtered.Count,
        };
    }

    /// <summary>
    /// The metric names must match exactly, including case.
    /// </summary>
    private static bool IsCountMetric(string metric) =>
        metric is "messages_total" or "messages_passed" or "messages_failed" or "messages_warned";
}
