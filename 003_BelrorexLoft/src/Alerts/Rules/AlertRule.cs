namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Base of the configurable alert rules. A rule evaluates its condition against an
/// <see cref="IRuleEvaluationContext"/>; the <see cref="AlertRuleEngine"/> tracks its state and
/// sends the alert that <see cref="CreateAlert"/> builds when it fires or resolves.
/// </summary>
public abstract class AlertRule
{
    protected AlertRule(
        string name,
        string interfaceId,
        string severity,
        List<string> channels,
        string description,
        string? escalationChain = null)
    {
        Name = name;
        InterfaceId = interfaceId;
        Severity = severity;
        Channels = channels;
        Description = description;
        EscalationChain = escalationChain;
    }

    public string Name { get; }

    public string InterfaceId { get; }

    public string Severity { get; }

    public List<string> Channels { get; }

    public string Description { get; }

    /// <summary>Name of the escalation chain started when the rule fires, or null.</summary>
    public string? EscalationChain { get; }

    public AlertRuleState State { get; set; } = AlertRuleState.Normal;

    public DateTimeOffset? FiredAt { get; set; }

    public DateTimeOffset? ResolvedAt { get; set; }

    /// <summary>The <see cref="LoftAlert.AlertKind"/> of the alerts this rule raises.</summary>
    protected virtual string AlertKind => "rule";

    /// <summary>True when the rule's condition holds now.</summary>
    public abstract Task<bool> EvaluateAsync(IRuleEvaluationContext context, CancellationToken ct);

    /// <summary>
    /// Builds the alert for a firing or, with <paramref name="isResolution"/>, for its recovery.
    /// The recovery repeats the firing alert's file path, message type and summary, so providers
    /// that key incidents on them (PagerDuty) resolve the same incident; its severity is "Resolved".
    /// </summary>
    public LoftAlert CreateAlert(bool isResolution)
    {
        var details = new List<string>
        {
            $"Rule: {Name}",
            $"Interface: {InterfaceId}"
        };
        if (isResolution)
        {
            details.Add($"Resolved at: {ResolvedAt ?? DateTimeOffset.UtcNow:O}");
        }
        else if (FiredAt is not null)
        {
            details.Add($"Fired at: {FiredAt:O}");
        }

        var isError = !isResolution
            && (string.Equals(Severity, "Critical", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Severity, "Error", StringComparison.OrdinalIgnoreCase));

        return new LoftAlert
        {
            FilePath = InterfaceId,
            Severity = isResolution ? "Resolved" : Severity,
            Summary = string.IsNullOrWhiteSpace(Description) ? $"Alert rule '{Name}'" : $"{Name}: {Description}",
            Timestamp = DateTime.UtcNow,
            ErrorCount = isError ? 1 : 0,
            WarningCount = !isResolution && !isError ? 1 : 0,
            MessageType = Name,
            AlertKind = AlertKind,
            InterfaceId = InterfaceId,
            Details = details
        };
    }
}
