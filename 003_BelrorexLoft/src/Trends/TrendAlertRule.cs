/*
 * A trend rule that compares the latest short-window simple moving average of a metric's daily
 * aggregates with the latest long-window one. It alerts when the two differ by at least
 * DeviationThresholdPercent in either direction. When data is too short, either average cannot be
 * formed, or the long average is near zero, it returns a non-alerting evaluation with a reason and
 * no context. Otherwise it builds a TrendContext carrying direction, deviation, both averages and
 * recent values, which the caller uses for enrichment.
 */
namespace Belrorex.Loft.Trends;

public class TrendAlertRule : ITrendAlertRule
{
    private readonly IMovingAverageCalculator _calculator;

    public string RuleType => "Trend";
    public TrendMetric Metric { get; init; }
    public int ShortWindowDays { get; init; } = 7;
    public int LongWindowDays { get; init; } = 30;
    public double DeviationThresholdPercent { get; init; } = 25.0; // Alert if 7d avg is 25% above/below 30d avg
    public string Severity { get; init; } = "Warning";

    public TrendAlertRule(IMovingAverageCalculator calculator)
    {
        _calculator = calculator;
    }

    public async Task<TrendAlertEvaluation> EvaluateAsync(
        ITrendDataProvider dataProvider,
        CancellationToken ct = default)
    {
        // With the default 30-day window this requests 37 days of daily aggregates.
        var lookback = TimeSpan.FromDays(LongWindowDays + 7);
        var data = await dataProvider.GetDailyAggregatesAsync(Metric, lookback, ct);

        // ComputeSma needs at least windowSize points, so this check already guarantees a long
        // average can be formed.
        if (data.Count < LongWindowDays)
        {
            return new TrendAlertEvaluation(
                ShouldAlert: false,
                RuleType: RuleType,
                Severity: Severity,
                Summary: "Insufficient data for trend analysis",
                Context: null);
        }

        var longSma = _calculator.ComputeSma(data, Metric, LongWindowDays);
        var shortSma = _calculator.ComputeSma(data, Metric, ShortWindowDays);

        // The short series can still be empty when ShortWindowDays is set larger than the number
        // of points.
        if (longSma.Values.Count == 0 || shortSma.Values.Count == 0)
        {
            return new TrendAlertEvaluation(
                ShouldAlert: false,
                RuleType: RuleType,
                Severity: Severity,
                Summary: "Insufficient data for SMA computation",
                Context: null);
        }

        var currentLongAvg = longSma.LatestAverage;
        var currentShortAvg = shortSma.LatestAverage;

        // Any long average below 1e-10, negative ones included, ends here, which also keeps the
        // next division away from zero.
        if (currentLongAvg < 1e-10)
        {
            return new TrendAlertEvaluation(
                ShouldAlert: false,
                RuleType: RuleType,
                Severity: Severity,
                Summary: "Long-term average is zero",
                Context: null);
        }

        // A short average of 125 against a long one of 100 gives +25%, which meets the default
        // threshold; 80 against 100 gives -20% and does not alert.
        var deviationPercent = ((currentShortAvg - currentLongAvg) / currentLongAvg) * 100.0;
        var shouldAlert = Math.Abs(deviationPercent) >= DeviationThresholdPercent;

        // A deviation of exactly 0 falls into Decreasing.
        var direction = deviationPercent > 0 ? TrendDirection.Increasing : TrendDirection.Decreasing;

        // Build context with recent data
        var recentValues = data.TakeLast(24).Select(p => p.Value).ToList();
        // For the defaults, the description reads like "X 7d SMA (125.0) is 25.0% above 30d SMA
        // (100.0)", with the absolute deviation and the word below or above chosen by its sign.
        var context = new TrendContext(
            Direction: direction,
            PercentDeviation: deviationPercent,
            BaselineValue: currentLongAvg,
            CurrentValue: currentShortAvg,
            SparklineData: recentValues,
            Description: $"{Metric} {ShortWindowDays}d SMA ({currentShortAvg:F1}) is {Math.Abs(deviationPercent):F1}% {(deviationPercent < 0 ? "below" : "above")} {LongWindowDays}d SMA ({currentLongAvg:F1})");

        // Context and summary are filled even when ShouldAlert is false, so callers must check the
        // flag.
        return new TrendAlertEvaluation(
            ShouldAlert: shouldAlert,
            RuleType: RuleType,
            Severity: Severity,
            Summary: context.Description,
            Context: context);
    }
}
