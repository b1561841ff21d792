/*
 * Computes a simple moving average over a window size, or an exponential one with smoothing factor
 * alpha, for one metric of a series.
 */
namespace Belrorex.Loft.Trends;

public interface IMovingAverageCalculator
{
    MovingAverageResult ComputeSma(
        IReadOnlyList<TrendDataPoint> dataPoints,
        TrendMetric metric,
        int windowSize);

    ExponentialMovingAverageResult ComputeEma(
        IReadOnlyList<TrendDataPoint> dataPoints,
        TrendMetric metric,
        double alpha);
}
