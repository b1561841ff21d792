/*
 * Turns one metric's hourly series over the lookback window into an alert decision. It fetches
 * points from the data provider, passes them to the injected change-point detector with the
 * configured CUSUM parameters, and keeps change points whose magnitude reaches MinMagnitude. It
 * then reports the latest surviving one. Every return path carries the rule type and severity, and
 * ShouldAlert is true only when a change point survives the filter.
 */
namespace Belrorex.Loft.Trends;

/// <summary>
/// Detects abrupt regime changes using CUSUM change-point detection.
/// More sophisticated than moving average deviation — detects the moment
/// behavior fundamentally changes, not just when it's "different than usual."
/// </summary>
public class ChangePointAlertRule : ITrendAlertRule
{
    private readonly IChangePointDetector _detector;

    public ChangePointAlertRule(IChangePointDetector detector)
    {
        _detector = detector;
    }

    public string RuleType => "ChangePoint";
    public TrendMetric Metric { get; init; } = TrendMetric.ErrorRate;
    public CusumParameters CusumParameters { get; init; } = new();
    public double MinMagnitude { get; init; }
    public TimeSpan Lookback { get; init; } = TimeSpan.FromDays(7);
    public string Severity { get; init; } = "Critical";

    public async Task<TrendAlertEvaluation> EvaluateAsync(
        ITrendDataProvider dataProvider,
        CancellationToken ct = default)
    {
        var dataPoints = await dataProvider.GetHourlyDataPointsAsync(Metric, Lookback, ct);

        // Short series are checked here too, so they get their own summary instead of the
        // detector's empty result.
        if (dataPoints.Count < CusumParameters.MinimumDataPoints)
        {
            return new TrendAlertEvaluation(
                ShouldAlert: false,
                RuleType: RuleType,
                Severity: Severity,
                Summary: "Insufficient data for change point detection");
        }

        var result = _detector.Detect(dataPoints, Metric, CusumParameters);
        // Magnitude is the detector's cumulative sum at detection, so MinMagnitude is in the same
        // standardized units; with the default of zero, every change point passes.
        var significantChanges = result.ChangePoints
            .Where(cp => cp.Magnitude >= MinMagnitude)
            .ToList();

        if (significantChanges.Count == 0)
        {
            return new TrendAlertEvaluation(
                ShouldAlert: false,
                RuleType: RuleType,
                Severity: Severity,
                Summary: "No change points detected");
        }

        // Use the most recent significant change point
        var latest = significantChanges[^1];
        // The sparkline holds up to the last 24 hourly values, in the order the provider returned
        // them.
        var recentValues = dataPoints.TakeLast(24).Select(p => p.Value).ToList();

        var context = new TrendContext(
            Direction: latest.Direction,
            PercentDeviation: latest.PreChangeMean > 0
                ? (latest.PostChangeMean - latest.PreChangeMean) / latest.PreChangeMean * 100
                : 0,
            BaselineValue: latest.PreChangeMean,
            CurrentValue: latest.PostChangeMean,
            SparklineData: recentValues,
            Description: $"{Metric} regime change detected at {latest.DetectedAt:yyyy-MM-dd HH:mm}: " +
                         $"shifted from {latest.PreChangeMean:F1} to {latest.PostChangeMean:F1} " +
                         $"(magnitude: {latest.Magnitude:F2}, direction: {latest.Direction})");

        return new TrendAlertEvaluation(
            ShouldAlert: true,
            RuleType: RuleType,
            Severity: Severity,
            Summary: context.Description,
            Context: context);
    }
}
