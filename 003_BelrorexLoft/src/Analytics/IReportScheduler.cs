using Belrorex.Core;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// Manages report generation and scheduling. Uses IHostedService to run
/// on configurable cron schedules.
/// </summary>
public interface IReportScheduler
{
    Task<Result> ScheduleReportAsync(ReportSchedule schedule, CancellationToken ct = default);
    Task<Result> GenerateReportNowAsync(Guid scheduleId, CancellationToken ct = default);
    /// <summary>
    /// Renders with no format argument; the other overload picks the output format by name.
    /// </summary>
    Task<Result<byte[]>> RenderReportAsync(ReportDefinition definition, DateTimeOffset start, DateTimeOffset end, CancellationToken ct = default);
    Task<Result<byte[]>> RenderReportAsync(ReportDefinition definition, DateTimeOffset start, DateTimeOffset end, string format, CancellationToken ct = default);
    /// <summary>
    /// Returns the schedules held in memory right now, without reading the store.
    /// </summary>
    IReadOnlyList<ReportSchedule> GetSchedules();
}

/// <summary>
/// Detects whether TimescaleDB is available for optimized time-series queries.
/// </summary>
public interface ITimescaleDetector
{
    /// <summary>
    /// Callers use this to decide whether to query hypertable buckets or fall back to plain
    /// observation queries.
    /// </summary>
    Task<bool> IsAvailableAsync(CancellationToken ct = default);
}
