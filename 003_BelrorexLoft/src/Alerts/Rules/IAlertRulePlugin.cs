using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Plugin interface for custom alert rule types.
/// Each implementation handles a specific rule type (e.g. "error-rate", "latency").
/// </summary>
public interface IAlertRulePlugin
{
    /// <summary>
    /// The type name this plugin handles (e.g. "error-rate").
    /// </summary>
    string TypeName { get; }

    /// <summary>
    /// Builds an AlertRule from a configuration definition.
    /// </summary>
    AlertRule Build(AlertRuleDefinition definition);
}
