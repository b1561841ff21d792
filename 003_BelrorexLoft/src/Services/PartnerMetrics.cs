namespace Belrorex.Loft.Services;

/// <summary>
/// A trading partner's message totals over a window, with an hourly breakdown.
/// </summary>
public record PartnerMetrics
{
    public long TotalMessages { get; init; }
    public long TotalErrors { get; init; }
    public long TotalSuccesses { get; init; }

    /// <summary>Percentage, not a fraction.</summary>
    public double ErrorRate { get; init; }
    public DateTime? LastMessageAt { get; init; }
    public IReadOnlyList<HourlyPartnerBucket> HourlyBreakdown { get; init; } = [];
}

/// <summary>
/// One hour of a partner's traffic.
/// </summary>
public record HourlyPartnerBucket
{
    public required DateTime Hour { get; init; }
    public long Messages { get; init; }
    public long Errors { get; init; }
}
