namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>A model feature a capability needs.</summary>
public enum LumenModelCapabilityClass
{
    Chat,
    StructuredOutput,
    ToolCalling,
    MultiStep
}
