/*
 * Detects change points in one trend metric; CUSUM parameters are optional.
 */
namespace Belrorex.Loft.Trends;

public interface IChangePointDetector
{
    ChangePointDetectionResult Detect(
        IReadOnlyList<TrendDataPoint> dataPoints,
        TrendMetric metric,
        CusumParameters? parameters = null);
}
