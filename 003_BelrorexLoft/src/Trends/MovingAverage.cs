namespace Belrorex.Loft.Trends;

/// <summary>
/// A single data point in a time-series for trend computation.
/// </summary>
public record TrendDataPoint(DateTime Timestamp, double Value);

/// <summary>
/// Result of a moving average calculation including the trend direction.
/// </summary>
public record MovingAverageResult(
    TrendMetric Metric,
    int WindowDays,
    IReadOnlyList<TrendDataPoint> Values,
    TrendDirection Direction,
    double LatestValue,
    double LatestAverage,
    double PercentDeviation);

/// <summary>
/// Exponential moving average result with the smoothed series.
/// </summary>
public record ExponentialMovingAverageResult(
    TrendMetric Metric,
    double Alpha,
    IReadOnlyList<TrendDataPoint> Values,
    double LatestValue,
    double LatestEma);

/// <summary>
/// Baseline statistics for a keyed pattern.
/// </summary>
public record BaselinePattern(
    int Key,
    double Mean,
    double StandardDeviation,
    int SampleCount);
