namespace Belrorex.Core.Configuration;

/// <summary>The wire tokens of an agent capability verdict's evidence.</summary>
public static class AgentCapabilityDecider
{
    /// <summary>Evidence token of a verdict that rests on no capability test record.</summary>
    public const string EvidenceNoReport = "noreport";
}
