/*
 * Builds a baseline for one interface by grouping hourly metric buckets into day-of-week and
 * hour-of-day slots, then computing the mean and standard deviation of message volume and error
 * percentage for each slot. Empty input yields a failure result; any other input yields success,
 * with validity set only by the total number of data points.
 */
namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Computes per-hour-of-day-per-day-of-week baselines from historical load data.
/// Calculates mean, standard deviation for both throughput and error rate.
/// </summary>
public sealed class BaselineComputationEngine
{
    public Belrorex.Core.Result<InterfaceBaseline> Compute(
        string interfaceId,
        IReadOnlyList<Belrorex.Loft.Metrics.HourlyMetricsBucket> hourlyData,
        BaselineOptions options)
    {
        if (hourlyData.Count == 0)
            return Belrorex.Core.Result<InterfaceBaseline>.Failure(
                Belrorex.Core.Error.Create("BASELINE_NO_DATA",
                    $"No hourly data provided for interface '{interfaceId}'"));

        // The window bounds come from the earliest and latest bucket hours, so the input list need
        // not be sorted.
        var maxHour = hourlyData.Max(b => b.Hour);
        var minHour = hourlyData.Min(b => b.Hour);

        // Group by (DayOfWeek, Hour)
        var groups = hourlyData
            .GroupBy(b => ((int)b.Hour.DayOfWeek, b.Hour.Hour))
            .ToDictionary(g => g.Key, g => g.ToList());

        // Compute statistics per bucket
        var hourlyStats = new Dictionary<(int, int), HourlyBaselineStats>(168);

        // Only slots that occur in the data get an entry, so the dictionary holds at most 7 × 24 =
        // 168 keys.
        foreach (var ((dow, hour), bucket) in groups)
        {
            var throughputs = bucket.Select(b => (double)b.MessagesProcessed).ToArray();
            // Error rate is a percentage, so 5 errors in 200 messages gives 2.5; an hour with no
            // processed messages counts as 0.
            var errorRates = bucket.Select(b => b.MessagesProcessed > 0
                ? (double)b.Errors / b.MessagesProcessed * 100.0
                : 0.0).ToArray();

            hourlyStats[(dow, hour)] = new HourlyBaselineStats(
                VolumeMean: Mean(throughputs),
                VolumeStdDev: StdDev(throughputs),
                ErrorRateMean: Mean(errorRates),
                ErrorRateStdDev: StdDev(errorRates),
                SampleCount: bucket.Count);
        }

        // The threshold applies to the whole input, so a baseline can be valid while a slot has
        // one sample and a deviation of 0.
        bool isComplete = hourlyData.Count >= options.MinimumDataPoints;

        var baseline = new InterfaceBaseline(
            InterfaceId: interfaceId,
            ComputedAt: DateTime.UtcNow,
            IsValid: isComplete,
            DataPointCount: hourlyData.Count,
            WindowStart: minHour,
            WindowEnd: maxHour,
            AllBuckets: hourlyStats);

        return Belrorex.Core.Result<InterfaceBaseline>.Success(baseline);
    }

    private static double Mean(double[] values)
    {
        if (values.Length == 0) return 0;
        double sum = 0;
        foreach (var v in values) sum += v;
        return sum / values.Length;
    }

    private static double StdDev(double[] values)
    {
        if (values.Length <= 1) return 0;
        double mean = Mean(values);
        double sumSqDiff = 0;
        foreach (var v in values)
            sumSqDiff += (v - mean) * (v - mean);
        // Divides by the full count (population deviation), so values 2 and 4 give a mean of 3,
        // squared differences summing to 2, and sqrt(2/2) = 1.
        return Math.Sqrt(sumSqDiff / values.Length);
    }
}
