namespace Belrorex.Loft.Configuration;

/// <summary>
/// The alert rule file (alerts.yaml): channels, rules, silence windows and escalation chains.
/// Keys are snake_case in YAML (<c>silence_windows</c>, <c>escalation_chains</c>).
/// </summary>
public class AlertRulesConfiguration
{
    public List<AlertChannelDefinition> Channels { get; set; } = [];

    public List<AlertRuleDefinition> Rules { get; set; } = [];

    public List<SilenceWindowDefinition> SilenceWindows { get; set; } = [];

    public List<EscalationChainDefinition> EscalationChains { get; set; } = [];
}

/// <summary>
/// A named notification channel that rules and escalation steps refer to by name.
/// </summary>
public class AlertChannelDefinition
{
    public string Name { get; set; } = string.Empty;
}
