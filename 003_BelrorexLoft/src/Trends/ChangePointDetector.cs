/*
 * Finds points where a metric series shifts away from its overall level using a two-sided CUSUM.
 * Values are ordered by timestamp, standardized against the series' mean and population standard
 * deviation, and fed into separate upward and downward cumulative sums. Each time a sum exceeds
 * threshold H, a change point is recorded with the means before and after it, and that sum
 * restarts from zero. Series that are too short or have no variance return an empty result.
 */
namespace Belrorex.Loft.Trends;

/// <summary>
/// CUSUM (Cumulative Sum) change detection algorithm.
/// Language/platform-agnostic — operates on normalized TrendDataPoints.
/// </summary>
public class ChangePointDetector : IChangePointDetector
{
    public ChangePointDetectionResult Detect(
        IReadOnlyList<TrendDataPoint> dataPoints,
        TrendMetric metric,
        CusumParameters? parameters = null)
    {
        var p = parameters ?? new CusumParameters();

        if (dataPoints.Count < p.MinimumDataPoints)
        {
            return new ChangePointDetectionResult(metric, Array.Empty<ChangePoint>(), false);
        }

        // Sort by timestamp
        var sorted = dataPoints.OrderBy(dp => dp.Timestamp).ToList();
        var values = sorted.Select(dp => dp.Value).ToArray();

        // Compute global mean for reference
        double globalMean = values.Average();
        double globalStdDev = ComputeStdDev(values, globalMean);

        // The deviation is population-based (divided by N); for a constant series it is near zero,
        // and standardizing would divide by almost nothing.
        if (globalStdDev < 1e-10)
        {
            // No variance — no change points possible
            return new ChangePointDetectionResult(metric, Array.Empty<ChangePoint>(), false);
        }

        // CUSUM algorithm: detect shifts from the global mean
        var changePoints = new List<ChangePoint>();
        double cumSumPos = 0;
        double cumSumNeg = 0;

        for (int i = 0; i < values.Length; i++)
        {
            double standardized = (values[i] - globalMean) / globalStdDev;

            // K is a slack subtracted at each step so that small deviations decay toward zero. For
            // example, with K of 0.5 and standardized values of 2, cumSumPos runs 1.5, 3.0, 4.5,
            // 6.0, and with H of 5 it fires at the fourth point.
            cumSumPos = Math.Max(0, cumSumPos + standardized - p.K);
            cumSumNeg = Math.Max(0, cumSumNeg - standardized - p.K);

            if (cumSumPos > p.H)
            {
                // Positive change detected (metric increased)
                double preMean = values.Take(i).DefaultIfEmpty(globalMean).Average();
                // The pre-change mean covers values before index i, falling back to the global
                // mean when i is 0. The post-change mean covers i through the end of the series.
                double postMean = values.Skip(i).Average();

                changePoints.Add(new ChangePoint(
                    DetectedAt: sorted[i].Timestamp,
                    Magnitude: cumSumPos,
                    Direction: TrendDirection.Increasing,
                    CumulativeSumValue: cumSumPos,
                    PreChangeMean: preMean,
                    PostChangeMean: postMean));

                cumSumPos = 0; // Reset after detection
            }

            if (cumSumNeg > p.H)
            {
                // Negative change detected (metric decreased)
                double preMean = values.Take(i).DefaultIfEmpty(globalMean).Average();
                double postMean = values.Skip(i).Average();

                changePoints.Add(new ChangePoint(
                    DetectedAt: sorted[i].Timestamp,
                    Magnitude: cumSumNeg,
                    Direction: TrendDirection.Decreasing,
                    CumulativeSumValue: cumSumNeg,
                    PreChangeMean: preMean,
                    PostChangeMean: postMean));

                cumSumNeg = 0; // Reset after detection
            }
        }

        // This is true when either sum still sits above half of H after the last point, meaning a
        // shift is building but has not crossed the detection threshold.
        bool hasRecentShift = cumSumPos > p.H / 2 || cumSumNeg > p.H / 2;

        return new ChangePointDetectionResult(metric, changePoints, hasRecentShift);
    }

    private static double ComputeStdDev(double[] values, double mean)
    {
        double sumSquaredDiff = 0;
        foreach (var v in values)
        {
            double diff = v - mean;
            sumSquaredDiff += diff * diff;
        }
        return Math.Sqrt(sumSquaredDiff / values.Length);
    }
}
