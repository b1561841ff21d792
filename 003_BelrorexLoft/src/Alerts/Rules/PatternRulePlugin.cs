/*
 * Builds a PatternRule for definitions of type "pattern", filling gaps with field "message_type",
 * an empty pattern, a count threshold of 0 (which fires on every pass) and a one-hour window from
 * "1h".
 */
using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Alerts.Rules;

/// <summary>Built-in plugin producing <see cref="PatternRule"/>.</summary>
internal sealed class PatternRulePlugin : IAlertRulePlugin
{
    public string TypeName => "pattern";

    public AlertRule Build(AlertRuleDefinition def)
    {
        return new PatternRule(
            def.Name,
            def.InterfaceId,
            def.Severity,
            def.Channels,
            def.Description,
            def.Field ?? "message_type",
            def.Pattern ?? "",
            def.CountThreshold ?? 0,
            AlertRuleEngine.ParseDuration(def.Window ?? "1h"),
            def.EscalationChain);
    }
}
