namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>The model features a capability needs; none means no model is needed.</summary>
public sealed record LumenModelRequirements
{
    public IReadOnlyList<LumenModelCapabilityClass> RequiredCapabilities { get; init; } = [];

    /// <summary>Smallest context window the model must have; 0 when any will do.</summary>
    public int MinimumContextTokens { get; init; }

    public bool Chat => RequiredCapabilities.Contains(LumenModelCapabilityClass.Chat);
    public bool StructuredOutput => RequiredCapabilities.Contains(LumenModelCapabilityClass.StructuredOutput);
    public bool ToolCalling => RequiredCapabilities.Contains(LumenModelCapabilityClass.ToolCalling);
    public bool MultiStep => RequiredCapabilities.Contains(LumenModelCapabilityClass.MultiStep);
}
