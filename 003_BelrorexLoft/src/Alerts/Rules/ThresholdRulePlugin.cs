/*
 * Builds a ThresholdRule for definitions of type "threshold", defaulting to metric "error_rate",
 * operator ">", value 0 and a five-minute window, so an unset threshold fires on any error rate
 * above zero.
 */
using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Alerts.Rules;

/// <summary>Built-in plugin producing <see cref="ThresholdRule"/>.</summary>
internal sealed class ThresholdRulePlugin : IAlertRulePlugin
{
    public string TypeName => "threshold";

    public AlertRule Build(AlertRuleDefinition def)
    {
        return new ThresholdRule(
            def.Name,
            def.InterfaceId,
            def.Severity,
            def.Channels,
            def.Description,
            def.Metric ?? "error_rate",
            def.Operator ?? ">",
            def.Value ?? 0,
            AlertRuleEngine.ParseDuration(def.Window ?? "5m"),
            def.EscalationChain);
    }
}
