/*
 * Defines two record shapes for per-interface message, error and success counts, one keyed by an
 * hour and one by a day.
 */
using System;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// Aggregated message counts for an interface over one hour.
/// </summary>
public record InterfaceHourlyBucket
{
    public DateTime Hour { get; init; }
    public string InterfaceId { get; init; } = "";
    public long MessagesProcessed { get; init; }
    public long Errors { get; init; }
    public long Successes { get; init; }
}

/// <summary>
/// Has the same counters as the hourly bucket, with Day in place of Hour.
/// </summary>
public record InterfaceDailyBucket
{
    public DateTime Day { get; init; }
    public string InterfaceId { get; init; } = "";
    public long MessagesProcessed { get; init; }
    public long Errors { get; init; }
    public long Successes { get; init; }
}
