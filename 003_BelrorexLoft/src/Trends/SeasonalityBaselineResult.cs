namespace Belrorex.Loft.Trends;

/// <summary>
/// Aggregated seasonality pattern for an interface, showing typical metric
/// values broken down by day-of-week and hour-of-day.
/// </summary>
public record SeasonalityBaselineResult(
  string InterfaceId,
  TrendMetric Metric,
  IReadOnlyList<BaselinePattern> DayOfWeekPatterns,
  IReadOnlyList<BaselinePattern> HourOfDayPatterns,
  int TotalDataDays,
  bool HasSufficientData);
