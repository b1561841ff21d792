namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>A model's answer in a tool-calling exchange: its text and the tool calls it asks for (not yet executed).</summary>
public sealed record ToolCallingResult
{
    public string Text { get; init; } = string.Empty;
    public IReadOnlyList<ToolTurn> ToolCalls { get; init; } = [];
    public int TokensUsed { get; init; }
}
