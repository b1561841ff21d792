namespace Belrorex.Loft.Trends;

/// <summary>
/// Encapsulates the interpretation and context of a trend for an interface.
/// </summary>
public record TrendContext(
  TrendDirection Direction,
  double PercentDeviation,
  double BaselineValue,
  double CurrentValue,
  IReadOnlyList<double> SparklineData,
  string Description);
