/*
 * Persistence contract for report schedules and their run history. It covers saving, deleting,
 * lookup by id or by name, listing, updating last and next run times, and logging runs.
 * InitializeAsync takes no token and returns no Result, unlike the other members.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Analytics.Reports;

public interface IReportScheduleStore
{
    Task InitializeAsync();
    Task<Result> SaveScheduleAsync(ReportSchedule schedule, CancellationToken ct = default);
    Task<Result> DeleteScheduleAsync(Guid scheduleId, CancellationToken ct = default);
    Task<Result<ReportSchedule>> GetScheduleAsync(Guid scheduleId, CancellationToken ct = default);
    Task<Result<ReportSchedule>> GetScheduleByNameAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<ReportSchedule>> GetAllSchedulesAsync(CancellationToken ct = default);
    /// <summary>
    /// nextRunAt is nullable, so a run can be recorded with no next run; both times are DateTime
    /// values without an offset.
    /// </summary>
    Task<Result> UpdateLastRunAsync(
        Guid scheduleId,
        DateTime lastRunAt,
        DateTime? nextRunAt,
        CancellationToken ct = default);
    Task<Result> RecordRunAsync(ReportRunHistory run, CancellationToken ct = default);
    /// <summary>
    /// limit defaults to 10 when the caller omits it.
    /// </summary>
    Task<IReadOnlyList<ReportRunHistory>> GetRunHistoryAsync(
        Guid scheduleId,
        int limit = 10,
        CancellationToken ct = default);
}
