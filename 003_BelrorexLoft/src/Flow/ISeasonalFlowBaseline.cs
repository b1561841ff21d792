namespace Belrorex.Loft.Flow;

/// <summary>
/// Learns a seasonal baseline for a flow from its hourly history.
/// </summary>
public interface ISeasonalFlowBaseline
{
    /// <summary>
    /// Learns from history up to learnThroughUtc; lastSeenAt is null if the flow was never seen.
    /// </summary>
    FlowBaseline Learn(FlowKey key, IReadOnlyList<FlowHourlyBucket> history, DateTime learnThroughUtc, DateTime? lastSeenAt);
}
