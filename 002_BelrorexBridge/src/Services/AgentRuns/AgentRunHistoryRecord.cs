/*
 * Pairs a run's snapshot with its prompt, optional run options and core agent steps. Snapshot must
 * be set, while Prompt and CoreSteps default to empty.
 */
using Belrorex.Bridge.Features.AiAgent;
using Belrorex.Core.Application.Services.Intelligence.Agent;

namespace Belrorex.Bridge.Services.AgentRuns;

internal sealed record AgentRunHistoryRecord
{
    public required AgentRunSnapshotResponse Snapshot { get; init; }
    public string Prompt { get; init; } = "";
    public AgentRunOptions? Options { get; init; }
    public IReadOnlyList<AgentStep> CoreSteps { get; init; } = [];
}
