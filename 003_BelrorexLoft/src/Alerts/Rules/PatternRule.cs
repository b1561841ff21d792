/*
 * Asks the evaluation context how often Pattern matched in Field on the rule's interface over the
 * last Window, and reports that the rule should fire once that count reaches CountThreshold.
 */
namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Fires when a pattern appears in a specific field at least <see cref="CountThreshold"/>
/// times within the configured window.
/// </summary>
public class PatternRule : AlertRule
{
    public string Field { get; }
    public string Pattern { get; }
    public int CountThreshold { get; }
    public TimeSpan Window { get; }

    public PatternRule(
        string name,
        string interfaceId,
        string severity,
        List<string> channels,
        string description,
        string field,
        string pattern,
        int countThreshold,
        TimeSpan window,
        string? escalationChain = null)
        : base(name, interfaceId, severity, channels, description, escalationChain)
    {
        Field = field;
        Pattern = pattern;
        CountThreshold = countThreshold;
        Window = window;
    }

    public override async Task<bool> EvaluateAsync(IRuleEvaluationContext context, CancellationToken ct)
    {
        var count = await context.GetPatternMatchCountAsync(InterfaceId, Field, Pattern, Window, ct);
        // The comparison is inclusive: with a threshold of 3, a count of 3 fires, and with a
        // threshold of 0 even a count of zero fires.
        return count >= CountThreshold;
    }
}
