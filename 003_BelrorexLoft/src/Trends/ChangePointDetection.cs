namespace Belrorex.Loft.Trends;

/// <summary>
/// A detected change point -- a moment in time when the metric's mean
/// shifted significantly, as opposed to gradual drift.
/// </summary>
public record ChangePoint(
  DateTime DetectedAt,
  double Magnitude,
  TrendDirection Direction,
  double CumulativeSumValue,
  double PreChangeMean,
  double PostChangeMean);

/// <summary>
/// Result of running CUSUM change point detection on a set of data points.
/// Contains zero or more change points, plus an overall assessment.
/// </summary>
public record ChangePointDetectionResult(
  TrendMetric Metric,
  IReadOnlyList<ChangePoint> ChangePoints,
  bool HasActiveChangePoint);

/// <summary>
/// Configuration for the CUSUM change point detection algorithm.
/// </summary>
public record CusumParameters
{
  /// <summary>
  /// Threshold for declaring a change point.
  /// Higher values = fewer false positives but slower detection.
  /// </summary>
  public double H { get; init; } = 4.0;

  /// <summary>
  /// Allowable drift (slack) -- the minimum change magnitude to accumulate.
  /// Prevents small fluctuations from triggering false alarms.
  /// </summary>
  public double K { get; init; } = 0.5;

  /// <summary>
  /// Minimum number of data points before running detection.
  /// </summary>
  public int MinimumDataPoints { get; init; } = 24;
}
