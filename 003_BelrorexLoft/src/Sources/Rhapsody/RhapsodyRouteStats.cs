namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// Per-route counters. Operational metric for dashboards and alerting; simulated adapters can
/// populate these from a seeded RNG or expose zeros.
/// </summary>
public record RhapsodyRouteStats
{
    public required string RouteId { get; init; }
    /// <summary>
    /// Counters default to zero when unset, so a zero cannot be told apart from an unpopulated
    /// value.
    /// </summary>
    public long Received { get; init; }
    public long Filtered { get; init; }
    public long Sent { get; init; }
    public long Errored { get; init; }
    public long Queued { get; init; }
    public DateTimeOffset? StatsComputedAt { get; init; }
}
