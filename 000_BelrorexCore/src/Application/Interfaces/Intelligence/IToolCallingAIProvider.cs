using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>A provider client that lets the model call tools (native function calling).</summary>
public interface IToolCallingAIProvider
{
    /// <summary>
    /// Sends the request with the tools on offer and the earlier steps of the run (their tool calls and
    /// results); the model answers with text, tool calls, or both.
    /// </summary>
    Task<Result<ToolCallingResult>> AnalyzeWithToolsAsync(
        AnalysisRequest request,
        IReadOnlyList<AgentToolDescriptor> tools,
        IReadOnlyList<AgentStep> priorSteps,
        CancellationToken cancellationToken = default);
}
