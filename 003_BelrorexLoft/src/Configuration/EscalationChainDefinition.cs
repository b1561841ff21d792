namespace Belrorex.Loft.Configuration;

/// <summary>
/// A named escalation chain: the first step notifies at once, each later step after its wait.
/// </summary>
public class EscalationChainDefinition
{
    public string Name { get; set; } = string.Empty;

    public List<EscalationStepDefinition> Steps { get; set; } = [];
}

/// <summary>
/// One step of an escalation chain.
/// </summary>
public class EscalationStepDefinition
{
    /// <summary>Wait after the previous step, e.g. "15m".</summary>
    public string Wait { get; set; } = string.Empty;

    public List<string> Channels { get; set; } = [];
}
