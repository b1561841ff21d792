namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// A rule that compares a metric against a threshold (e.g., error_rate > 5%, message_volume > 1000).
/// </summary>
public class ThresholdRule : AlertRule
{
    /// <summary>Metric to evaluate: "error_rate" or "volume".</summary>
    public string Metric { get; }

    /// <summary>Comparison operator: ">", ">=", "<", "<=", "==".</summary>
    public string Operator { get; }

    /// <summary>The threshold value to compare against.</summary>
    public double Value { get; }

    /// <summary>Time window over which to evaluate the metric.</summary>
    public TimeSpan Window { get; }

    public ThresholdRule(
        string name,
        string interfaceId,
        string severity,
        List<string> channels,
        string description,
        string metric,
        string op,
        double value,
        TimeSpan window,
        string? escalationChain = null)
        : base(name, interfaceId, severity, channels, description, escalationChain)
    {
        Metric = metric;
        Operator = op;
        Value = value;
        Window = window;
    }

    public override async Task<bool> EvaluateAsync(IRuleEvaluationContext context, CancellationToken ct)
    {
        double actual;
        // Metric names are matched with case; any other metric reads as 0, which can still fire
        // with "<" or "<=".
        switch (Metric)
        {
            case "error_rate":
                actual = await context.GetErrorRateAsync(InterfaceId, Window, ct);
                break;
            case "volume":
                // The volume count is widened from long to double for the comparison.
                actual = await context.GetMessageVolumeAsync(InterfaceId, Window, ct);
                break;
            default:
                actual = 0;
                break;
        }

        return Operator switch
        {
            ">" => actual > Value,
            ">=" => actual >= Value,
            "<" => actual < Value,
            "<=" => actual <= Value,
            "==" => Math.Abs(actual - Value) < 0.001,
            _ => false
        };
    }
}
