namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>
/// One event of a streamed agent run: an answer delta, a finished step, an error that ends the run, or
/// (none of those set) the completion with its status, final answer and plan.
/// </summary>
public sealed record AgentStreamEvent
{
    public string? Delta { get; init; }
    public AgentStep? Step { get; init; }
    public string? Error { get; init; }
    public AgentRunStatus? Status { get; init; }
    public string? FinalAnswer { get; init; }
    public IReadOnlyList<string>? Plan { get; init; }
}
