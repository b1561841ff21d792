namespace Belrorex.Loft.Configuration;

/// <summary>
/// One rule in alerts.yaml. <see cref="Type"/> selects the rule plugin ("threshold", "pattern",
/// "dead_interface"); the optional fields are read by the plugin of that type only.
/// </summary>
public class AlertRuleDefinition
{
    public string Name { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string InterfaceId { get; set; } = string.Empty;

    public string Severity { get; set; } = "Warning";

    public List<string> Channels { get; set; } = [];

    public string Description { get; set; } = string.Empty;

    /// <summary>Name of an escalation chain, or null for none.</summary>
    public string? EscalationChain { get; set; }

    /// <summary>Threshold and pattern rules: duration such as "5m" or "1h".</summary>
    public string? Window { get; set; }

    /// <summary>Dead-interface rules: how long without a message counts as dead.</summary>
    public string? SilenceThreshold { get; set; }

    /// <summary>Threshold rules: "error_rate" or "volume".</summary>
    public string? Metric { get; set; }

    /// <summary>Threshold rules: ">", ">=", "&lt;", "&lt;=" or "==".</summary>
    public string? Operator { get; set; }

    /// <summary>Threshold rules: the value compared against.</summary>
    public double? Value { get; set; }

    /// <summary>Pattern rules: the HL7 field searched.</summary>
    public string? Field { get; set; }

    /// <summary>Pattern rules: the pattern looked for.</summary>
    public string? Pattern { get; set; }

    /// <summary>Pattern rules: matches needed within the window.</summary>
    public int? CountThreshold { get; set; }
}
