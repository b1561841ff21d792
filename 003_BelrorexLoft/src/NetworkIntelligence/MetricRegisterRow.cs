using Belrorex.Core;

namespace Belrorex.Loft.NetworkIntelligence;

public sealed record MetricRegisterRow(
    string Id,
    string Label,
    string Store,
    string Binding,
    string Window,
    string Denominator,
    IReadOnlyList<string> Caveats);

public sealed record AnalyticsQuery
{
    public string? InterfaceId { get; init; }
    public string? Group { get; init; }
    /// <summary>
    /// Defaults read the clock when each query is built, separately for From and To; setting only
    /// To leaves From seven days before now, not before To.
    /// </summary>
    public DateTime From { get; init; } = DateTime.UtcNow.AddDays(-7);
    public DateTime To { get; init; } = DateTime.UtcNow;
    public BucketGranularity Granularity { get; init; } = BucketGranularity.Hour;
}

public sealed record DriftQuery
{
    public required string InterfaceId { get; init; }
    public required string MessageType { get; init; }
    /// <summary>
    /// Same clock-at-construction defaults as AnalyticsQuery.
    /// </summary>
    public DateTime From { get; init; } = DateTime.UtcNow.AddDays(-7);
    public DateTime To { get; init; } = DateTime.UtcNow;
    public bool IncludeValueLane { get; init; }
    public int Limit { get; init; } = 200;
}

public sealed record CodeDistributionQuery
{
    public required string InterfaceId { get; init; }
    public required string MessageType { get; init; }
    public required string FieldPath { get; init; }
    public int TopN { get; init; } = 20;
}
