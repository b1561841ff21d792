/*
 * Computes simple and exponential moving averages over trend data points, sorting them by
 * timestamp first so input order does not matter. ComputeSma slides a fixed window over the sorted
 * points and records one averaged point per full window, stamped with that window's last
 * timestamp. It then classifies the direction of the averaged series with DetermineDirection and
 * measures how far the newest raw value sits from the newest average. ComputeEma starts from the
 * earliest value and blends each later value in by the alpha weight.
 */
namespace Belrorex.Loft.Trends;

public class MovingAverageCalculator : IMovingAverageCalculator
{
    public MovingAverageResult ComputeSma(
        IReadOnlyList<TrendDataPoint> dataPoints,
        TrendMetric metric,
        int windowSize)
    {
        // With fewer points than the window, no full window exists, so the result has an empty
        // series, Stable direction, the last point in input order (or 0 when empty) as the current
        // value, and zero average and deviation.
        if (dataPoints.Count < windowSize)
        {
            return new MovingAverageResult(
                metric, windowSize, Array.Empty<TrendDataPoint>(),
                TrendDirection.Stable, dataPoints.Count > 0 ? dataPoints[^1].Value : 0, 0, 0);
        }

        var sorted = dataPoints.OrderBy(p => p.Timestamp).ToList();
        var smaValues = new List<TrendDataPoint>();

        // Each i is the last index of one window, so 5 points with window 3 give i = 2, 3, 4 and
        // three averages, that is Count - windowSize + 1.
        for (int i = windowSize - 1; i < sorted.Count; i++)
        {
            double sum = 0;
            for (int j = i - windowSize + 1; j <= i; j++)
            {
                sum += sorted[j].Value;
            }
            smaValues.Add(new TrendDataPoint(sorted[i].Timestamp, sum / windowSize));
        }

        var direction = DetermineDirection(smaValues);
        var currentValue = sorted[^1].Value;
        var averageValue = smaValues[^1].Value;
        // For example, current 110 against average 100 gives +10%; a zero average yields 0 instead
        // of dividing by zero.
        var deviationPercent = averageValue != 0
            ? ((currentValue - averageValue) / averageValue) * 100.0
            : 0;

        return new MovingAverageResult(
            metric, windowSize, smaValues, direction,
            currentValue, averageValue, deviationPercent);
    }

    public ExponentialMovingAverageResult ComputeEma(
        IReadOnlyList<TrendDataPoint> dataPoints,
        TrendMetric metric,
        double alpha)
    {
        if (dataPoints.Count == 0)
        {
            return new ExponentialMovingAverageResult(
                metric, alpha, Array.Empty<TrendDataPoint>(), 0, 0);
        }

        var sorted = dataPoints.OrderBy(p => p.Timestamp).ToList();
        var emaValues = new List<TrendDataPoint>();
        // The first EMA value is the first sorted value itself, so the output always has as many
        // points as the input.
        double ema = sorted[0].Value;
        emaValues.Add(new TrendDataPoint(sorted[0].Timestamp, ema));

        for (int i = 1; i < sorted.Count; i++)
        {
            // With alpha 0.5, a previous EMA of 10 and a new value of 20, the EMA becomes 15; a
            // larger alpha follows new values faster.
            ema = alpha * sorted[i].Value + (1 - alpha) * ema;
            emaValues.Add(new TrendDataPoint(sorted[i].Timestamp, ema));
        }

        return new ExponentialMovingAverageResult(
            metric, alpha, emaValues,
            sorted[^1].Value, ema);
    }

    private static TrendDirection DetermineDirection(IReadOnlyList<TrendDataPoint> smaValues)
    {
        if (smaValues.Count < 2)
            return TrendDirection.Stable;

        // Compare first half average to second half average
        int mid = smaValues.Count / 2;
        // With an odd count the second half gets the extra point; 5 averages split into 2 and 3.
        var firstHalfAvg = smaValues.Take(mid).Average(p => p.Value);
        var secondHalfAvg = smaValues.Skip(mid).Average(p => p.Value);
        var diff = secondHalfAvg - firstHalfAvg;
        // With a first-half average of 100 and a second-half average of 106, diff 6 exceeds
        // threshold 5, giving Increasing; a first-half average of 0 makes any nonzero diff count.
        var threshold = Math.Abs(firstHalfAvg) * 0.05; // 5% threshold

        if (diff > threshold)
            return TrendDirection.Increasing;
        if (diff < -threshold)
            return TrendDirection.Decreasing;
        return TrendDirection.Stable;
    }
}
