namespace Belrorex.Bridge.Features.AiAgent;

/// <summary>
/// Response envelope for the run-history list endpoint. Carries the retained
/// runs plus the configured window size so the client can
/// show "showing N of last M" rather than implying an indefinite archive.
/// </summary>
public sealed record AgentRunListResponse
{
    /// <summary>
    /// Holds only the retained runs; compare its count with RetentionLimit rather than treating it
    /// as complete history.
    /// </summary>
    public required IReadOnlyList<AgentRunSummaryResponse> Runs { get; init; }
    public required int RetentionLimit { get; init; }
}
