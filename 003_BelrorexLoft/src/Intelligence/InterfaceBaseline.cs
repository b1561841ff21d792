using System;
using System.Collections.Generic;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Computed baseline for an interface, including hourly distribution by day-of-week.
/// </summary>
public sealed class InterfaceBaseline
{
    /// <summary>
    /// Keys hold the day of week as an int, with Sunday as 0, and the hour from 0 to 23.
    /// </summary>
    private readonly IReadOnlyDictionary<(int DayOfWeek, int Hour), HourlyBaselineStats> _hourlyStats;

    /// <summary>
    /// Interface ID this baseline belongs to.
    /// </summary>
    public string InterfaceId { get; }

    /// <summary>
    /// When this baseline was computed (UTC).
    /// </summary>
    public DateTime ComputedAt { get; }

    /// <summary>
    /// Whether baseline has enough data for valid detection.
    /// </summary>
    public bool IsValid { get; }

    /// <summary>
    /// Total message count used to build this baseline.
    /// </summary>
    public int DataPointCount { get; }

    /// <summary>
    /// Start of the interface's date range.
    /// </summary>
    public DateTime WindowStart { get; }

    /// <summary>
    /// End of the interface's date range.
    /// </summary>
    public DateTime WindowEnd { get; }

    public InterfaceBaseline(
        string InterfaceId,
        DateTime ComputedAt,
        bool IsValid,
        int DataPointCount,
        DateTime WindowStart,
        DateTime WindowEnd,
        IReadOnlyDictionary<(int DayOfWeek, int Hour), HourlyBaselineStats> AllBuckets)
    {
        this.InterfaceId = InterfaceId;
        this.ComputedAt = ComputedAt;
        this.IsValid = IsValid;
        this.DataPointCount = DataPointCount;
        this.WindowStart = WindowStart;
        this.WindowEnd = WindowEnd;
        // The dictionary is kept by reference, not copied, so later changes by the caller show
        // through AllBuckets.
        _hourlyStats = AllBuckets;
    }

    /// <summary>
    /// Gets stats for a specific day-of-week (0=Sunday) and hour (0-23).
    /// </summary>
    public HourlyBaselineStats? GetBucket(DayOfWeek dayOfWeek, int hour)
    {
        // A missing bucket leaves stats at its default, so a day and hour with no data return null
        // rather than throwing.
        _hourlyStats.TryGetValue((((int)dayOfWeek), hour), out var stats);
        return stats;
    }

    /// <summary>
    /// Gets stats for the bucket containing a timestamp.
    /// </summary>
    public HourlyBaselineStats? GetBucketForTimestamp(DateTime timestamp)
    {
        // This takes DayOfWeek and Hour straight from the timestamp with no time zone conversion,
        // so callers must pass the same kind of time the buckets were built from.
        return GetBucket(timestamp.DayOfWeek, timestamp.Hour);
    }

    /// <summary>
    /// All buckets in the baseline.
    /// </summary>
    public IReadOnlyDictionary<(int DayOfWeek, int Hour), HourlyBaselineStats> AllBuckets => _hourlyStats;
}
