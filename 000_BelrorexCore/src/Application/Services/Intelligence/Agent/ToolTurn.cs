namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>
/// One tool call of an agent run: the tool the model asked for, its JSON arguments and, once
/// executed, the text the tool returned.
/// </summary>
public sealed record ToolTurn
{
    public string ToolName { get; init; } = string.Empty;

    /// <summary>Arguments as the model wrote them (a JSON object); null or empty means none.</summary>
    public string? ArgumentsJson { get; init; }

    /// <summary>Result of the executed call; null before execution.</summary>
    public string? Result { get; init; }

    /// <summary>The provider's id of the call, echoed with its result; null for calls without one.</summary>
    public string? CallId { get; init; }

    /// <summary>Whether the executed call succeeded; null before execution.</summary>
    public AgentToolExecutionStatus? ExecutionStatus { get; init; }

    /// <summary>Summary of the artifact verification receipt, when the tool produced an artifact.</summary>
    public string? Verification { get; init; }

    /// <summary>Status of the artifact verification receipt, when the tool produced an artifact.</summary>
    public string? VerificationStatus { get; init; }
}
