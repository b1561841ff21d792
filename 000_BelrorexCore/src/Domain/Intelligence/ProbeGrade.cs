namespace Belrorex.Core.Domain.Intelligence;

/// <summary>
/// What the capability test found a provider can do with tools: call them natively, follow them
/// only from the prompt, or nothing (the provider did not answer).
/// </summary>
public enum ProbeGrade
{
    /// <summary>The provider answered the tool canary with a native tool call.</summary>
    Native,

    /// <summary>The provider answers chat but gave no native tool call; tools must be prompted.</summary>
    Prompted,

    /// <summary>The provider did not answer the chat canary.</summary>
    Unavailable
}
