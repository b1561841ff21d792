namespace Belrorex.Loft.Trends;

/// <summary>
/// Alerts when the latest hourly value lies more than <see cref="SigmaThreshold"/> standard
/// deviations from the seasonal (day-of-week) baseline. Holidays and a baseline with too few days
/// of data give a score of 0, so they never alert.
/// </summary>
public class BaselineDeviationAlertRule : ITrendAlertRule
{
    /// <summary>The trend data covers the whole site, not one interface.</summary>
    private const string SiteScope = "site";

    private readonly ISeasonalityBaseline _baseline;

    public BaselineDeviationAlertRule(ISeasonalityBaseline baseline)
    {
        _baseline = baseline;
    }

    public string RuleType => "BaselineDeviation";
    public TrendMetric Metric { get; init; } = TrendMetric.Volume;
    public double SigmaThreshold { get; init; } = 2.5;
    /// <summary>Long enough for the baseline's minimum of 28 days of data.</summary>
    public TimeSpan Lookback { get; init; } = TimeSpan.FromDays(35);
    public string Severity { get; init; } = "Warning";

    public async Task<TrendAlertEvaluation> EvaluateAsync(
        ITrendDataProvider dataProvider,
        CancellationToken ct = default)
    {
        var baseline = await _baseline.ComputeBaselineAsync(SiteScope, Metric, Lookback, ct);
        if (!baseline.HasSufficientData)
        {
            return new TrendAlertEvaluation(
                ShouldAlert: false,
                RuleType: RuleType,
                Severity: Severity,
                Summary: $"Insufficient data for a seasonal baseline ({baseline.TotalDataDays} of {SeasonalityBaseline.MinimumDataDays} days)");
        }

        var dataPoints = await dataProvider.GetHourlyDataPointsAsync(Metric, Lookback, ct);
        if (dataPoints.Count == 0)
        {
            return new TrendAlertEvaluation(
                ShouldAlert: false,
                RuleType: RuleType,
                Severity: Severity,
                Summary: "No recent data points");
        }

        var latest = dataPoints[^1];
        var score = _baseline.ComputeDeviationScore(baseline, latest.Timestamp, latest.Value);
        var pattern = baseline.DayOfWeekPatterns.FirstOrDefault(p => p.Key == (int)latest.Timestamp.DayOfWeek);
        var mean = pattern?.Mean ?? 0;

        var context = new TrendContext(
            Direction: score > 0 ? TrendDirection.Increasing : score < 0 ? TrendDirection.Decreasing : TrendDirection.Stable,
            PercentDeviation: mean > 0 ? (latest.Value - mean) / mean * 100 : 0,
            BaselineValue: mean,
            CurrentValue: latest.Value,
            SparklineData: dataPoints.TakeLast(24).Select(p => p.Value).ToList(),
            Description: $"{Metric} at {latest.Timestamp:yyyy-MM-dd HH:mm} is {latest.Value:F1} against a " +
                         $"{latest.Timestamp.DayOfWeek} baseline of {mean:F1} ({score:F1} sigma)");

        return new TrendAlertEvaluation(
            ShouldAlert: Math.Abs(score) >= SigmaThreshold,
            RuleType: RuleType,
            Severity: Severity,
            Summary: context.Description,
            Context: context);
    }
}
