namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Current state of an alert rule.
/// </summary>
public enum AlertRuleState
{
    /// <summary>
    /// The rule is not firing and has not fired since it was last reset.
    /// </summary>
    Normal,
    Firing,
    /// <summary>
    /// The rule fired and has since cleared; this lets a recovery notice be sent once.
    /// </summary>
    Resolved
}
