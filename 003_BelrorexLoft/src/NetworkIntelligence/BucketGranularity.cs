namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// Time bucket size for network analytics series.
/// </summary>
public enum BucketGranularity
{
    /// <summary>One-minute buckets.</summary>
    Minute,

    /// <summary>One-hour buckets.</summary>
    Hour,

    /// <summary>One-day buckets.</summary>
    Day
}
