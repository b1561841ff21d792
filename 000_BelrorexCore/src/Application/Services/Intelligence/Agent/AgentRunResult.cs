namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>The outcome of an agent run: its status, the final answer, every step and the plan (plan-only runs).</summary>
public sealed record AgentRunResult
{
    public AgentRunStatus Status { get; init; }
    public string FinalAnswer { get; init; } = string.Empty;
    public IReadOnlyList<AgentStep> Steps { get; init; } = [];
    public IReadOnlyList<string>? Plan { get; init; }
}
