using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Engine that evaluates configurable alert rules against health check metrics.
/// </summary>
public interface IAlertRuleEngine
{
    /// <summary>
    /// Evaluates all registered rules and dispatches alerts for state changes.
    /// </summary>
    Task EvaluateAsync(CancellationToken ct);

    /// <summary>
    /// Gets all currently registered rules.
    /// </summary>
    IReadOnlyList<AlertRule> GetRules();

    /// <summary>
    /// Reloads rules from the provided configuration.
    /// </summary>
    void ReloadRules(AlertRulesConfiguration config);
}
