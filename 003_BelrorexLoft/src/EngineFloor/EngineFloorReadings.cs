/*
 * Records that carry an engine's queue state and CPU use, with each measured field wrapped in
 * Observed.
 */
using Belrorex.Core;

namespace Belrorex.Loft.EngineFloor;

public sealed record ChannelQueueState(
    ChannelRunState State,
    Observed<long> Depth,
    Observed<TimeSpan> OldestMessageAge,
    Observed<long> DepthChangeInWindow)
{
    /// <summary>
    /// One shared instance, built once, with the run state Unknown and every Observed field set to
    /// None.
    /// </summary>
    public static ChannelQueueState Unknown { get; } =
        new(ChannelRunState.Unknown, Observed<long>.None, Observed<TimeSpan>.None, Observed<long>.None);
}

public sealed record CpuSaturation(Observed<double> UsedFraction)
{
    public static CpuSaturation Unknown { get; } = new(Observed<double>.None);
}
