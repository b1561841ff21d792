/*
 * Builds a seasonal baseline for a metric from hourly data points, dropping every point the
 * holiday calendar flags. The remaining values are grouped by day of week and by hour of day to
 * get the mean, sample standard deviation and count for each group. The baseline counts as
 * sufficient only when those points cover at least MinimumDataDays distinct dates.
 * ComputeDeviationScore later turns a value into a z-score against the day-of-week pattern for its
 * timestamp, returning 0 whenever the score is suppressed or cannot be formed.
 */
namespace Belrorex.Loft.Trends;

public class SeasonalityBaseline : ISeasonalityBaseline
{
    public const int MinimumDataDays = 28;

    private readonly ITrendDataProvider _dataProvider;
    private readonly IHolidayCalendar _holidayCalendar;

    public SeasonalityBaseline(
        ITrendDataProvider dataProvider,
        IHolidayCalendar holidayCalendar)
    {
        _dataProvider = dataProvider;
        _holidayCalendar = holidayCalendar;
    }

    public async Task<SeasonalityBaselineResult> ComputeBaselineAsync(
        string interfaceId,
        TrendMetric metric,
        TimeSpan lookback,
        CancellationToken ct = default)
    {
        // The data request uses only metric and lookback; interfaceId is just copied into the
        // result.
        var data = await _dataProvider.GetHourlyDataPointsAsync(metric, lookback, ct);
        var filtered = data.Where(p => !_holidayCalendar.IsHoliday(p.Timestamp)).ToList();

        // Holiday points are already removed here, so holidays lower the distinct-day count.
        var distinctDays = filtered.Select(p => p.Timestamp.Date).Distinct().Count();
        var hasSufficientData = distinctDays >= MinimumDataDays;

        // Day keys run 0 for Sunday to 6 for Saturday, and hour keys run 0 to 23; only keys that
        // have data get a pattern, ordered by key.
        var dayOfWeekPatterns = ComputePatterns(filtered, p => (int)p.Timestamp.DayOfWeek);
        var hourOfDayPatterns = ComputePatterns(filtered, p => p.Timestamp.Hour);

        return new SeasonalityBaselineResult(
            interfaceId, metric,
            dayOfWeekPatterns, hourOfDayPatterns,
            distinctDays, hasSufficientData);
    }

    public double ComputeDeviationScore(
        SeasonalityBaselineResult baseline,
        DateTime timestamp,
        double currentValue)
    {
        if (_holidayCalendar.IsHoliday(timestamp))
            return 0; // Suppress alerts on holidays

        if (!baseline.HasSufficientData)
            return 0;

        var dow = (int)timestamp.DayOfWeek;
        var pattern = baseline.DayOfWeekPatterns.FirstOrDefault(p => p.Key == dow);
        // A missing pattern, or a near-zero spread such as a single value or all-equal values,
        // yields 0 rather than a division by almost nothing.
        if (pattern == null || pattern.StandardDeviation < 1e-10)
            return 0;

        // With mean 50, standard deviation 10 and value 70, the score is 2.0; values below the
        // mean give negative scores.
        return (currentValue - pattern.Mean) / pattern.StandardDeviation;
    }

    private static IReadOnlyList<BaselinePattern> ComputePatterns(
        IReadOnlyList<TrendDataPoint> data,
        Func<TrendDataPoint, int> keySelector)
    {
        return data
            .GroupBy(keySelector)
            .Select(g =>
            {
                var values = g.Select(p => p.Value).ToArray();
                var mean = values.Average();
                var stdDev = ComputeStdDev(values, mean);
                return new BaselinePattern(g.Key, mean, stdDev, values.Length);
            })
            .OrderBy(p => p.Key)
            .ToList();
    }

    /// <summary>
    /// Sample standard deviation dividing by n - 1; values 2 and 4 have mean 3, squared differences
    /// summing to 2, so the result is sqrt(2), about 1.414.
    /// </summary>
    private static double ComputeStdDev(double[] values, double mean)
    {
        if (values.Length <= 1) return 0;
        var sumSquaredDiffs = values.Sum(v => (v - mean) * (v - mean));
        return Math.Sqrt(sumSquaredDiffs / (values.Length - 1));
    }
}
