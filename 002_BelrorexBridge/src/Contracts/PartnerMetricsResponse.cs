namespace Belrorex.Bridge.Contracts;

/// <summary>
/// A trading partner's totals over the asked window, with an hourly breakdown.
/// </summary>
public record PartnerMetricsResponse
{
    public long TotalMessages { get; init; }
    public long TotalErrors { get; init; }
    public long TotalSuccesses { get; init; }
    public double ErrorRate { get; init; }
    public DateTime? LastMessageAt { get; init; }
    public List<HourlyBucketResponse> HourlyBreakdown { get; init; } = [];
}
