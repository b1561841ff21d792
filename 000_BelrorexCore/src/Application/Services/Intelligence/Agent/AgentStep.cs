namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>One reasoning step of an agent run: what the model said and the tool calls it made.</summary>
public sealed record AgentStep
{
    public required AgentMessage Message { get; init; }

    /// <summary>The tool calls of the step, executed, in the order the model made them.</summary>
    public IReadOnlyList<ToolTurn> ToolTurns { get; init; } = [];
}

/// <summary>A message of an agent conversation.</summary>
public sealed record AgentMessage(AgentRole Role, string Content);

/// <summary>Who wrote an <see cref="AgentMessage"/>.</summary>
public enum AgentRole
{
    System,
    User,
    Assistant,
    Tool
}
