namespace Belrorex.Loft.Sources.Mirth;

/// <summary>
/// Message counters of one channel from Mirth's <c>/api/channels/{id}/statistics</c>.
/// A counter missing from the answer reads as zero.
/// </summary>
public record MirthChannelStats
{
    public required string ChannelId { get; init; }

    public long Received { get; init; }

    public long Filtered { get; init; }

    public long Sent { get; init; }

    public long Errored { get; init; }

    public long Queued { get; init; }

    /// <summary>Local time at which the counters were read.</summary>
    public DateTimeOffset? StatsComputedAt { get; init; }
}
