/*
 * Builds a DeadInterfaceRule for definitions of type "dead_interface", copying the shared fields
 * and parsing the silence threshold, which defaults to "15m" (15 minutes); an unreadable value
 * becomes zero.
 */
using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Alerts.Rules;

/// <summary>Built-in plugin producing <see cref="DeadInterfaceRule"/>.</summary>
internal sealed class DeadInterfaceRulePlugin : IAlertRulePlugin
{
    public string TypeName => "dead_interface";

    public AlertRule Build(AlertRuleDefinition def)
    {
        return new DeadInterfaceRule(
            def.Name,
            def.InterfaceId,
            def.Severity,
            def.Channels,
            def.Description,
            AlertRuleEngine.ParseDuration(def.SilenceThreshold ?? "15m"),
            def.EscalationChain);
    }
}
