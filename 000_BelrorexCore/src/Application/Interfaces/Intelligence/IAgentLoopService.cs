using Belrorex.Core.Application.Services.Intelligence.Agent;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>
/// Runs one user turn as an agent: the model picks the product's tools, the tools run, their results
/// go back to the model, until it answers or the step limit is reached.
/// </summary>
public interface IAgentLoopService
{
    /// <summary>Runs the turn to its end; a failure carries the error that ended it.</summary>
    Task<Result<AgentRunResult>> RunAsync(
        AgentProduct product,
        string prompt,
        AgentRunOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>Runs the turn, yielding each step, the answer and the completion (or an error) as they happen.</summary>
    IAsyncEnumerable<AgentStreamEvent> RunStreamAsync(
        AgentProduct product,
        string prompt,
        AgentRunOptions options,
        CancellationToken cancellationToken = default);
}
