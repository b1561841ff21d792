using Cronos;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Analytics.Reports;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// Background service that runs due report deliveries. Once a minute it reads the stored schedules
/// and, for each enabled one whose cron expression has an occurrence between its last run (or its
/// creation) and now, has the scheduler generate and deliver the report, then stores the run time
/// and the next occurrence.
/// </summary>
public sealed class ReportSchedulerHostedService : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    private readonly IReportScheduler _scheduler;
    private readonly IReportScheduleStore _store;
    private readonly ILogger<ReportSchedulerHostedService> _logger;

    public ReportSchedulerHostedService(
        IReportScheduler scheduler,
        IReportScheduleStore store,
        ILogger<ReportSchedulerHostedService> logger)
    {
        _scheduler = scheduler;
        _store = store;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunDueSchedulesAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Report schedule cycle failed.");
            }

            try
            {
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task RunDueSchedulesAsync(CancellationToken ct)
    {
        await _store.InitializeAsync();
        var now = DateTime.UtcNow;

        foreach (var schedule in await _store.GetAllSchedulesAsync(ct))
        {
            if (!schedule.Enabled)
                continue;

            CronExpression cron;
            try
            {
                cron = CronExpression.Parse(schedule.CronExpression);
            }
            catch (CronFormatException ex)
            {
                _logger.LogWarning(ex, "Schedule {Name} ({Id}) has an invalid cron expression '{Cron}'.",
                    schedule.Name, schedule.Id, schedule.CronExpression);
                continue;
            }

            var since = DateTime.SpecifyKind(schedule.LastRunAt ?? schedule.CreatedAt, DateTimeKind.Utc);
            var due = cron.GetNextOccurrence(since, TimeZoneInfo.Utc);
            if (due is null || due > now)
                continue;

            var result = await _scheduler.GenerateReportNowAsync(schedule.Id, ct);
            if (result.IsFailure)
            {
                _logger.LogWarning("Scheduled report {Name} ({Id}) failed: {Error}", schedule.Name, schedule.Id, result.Error);
            }

            // A failed run is not retried before its next occurrence.
            var next = cron.GetNextOccurrence(now, TimeZoneInfo.Utc);
            var update = await _store.UpdateLastRunAsync(schedule.Id, now, next, ct);
            if (update.IsFailure)
            {
                _logger.LogWarning("Could not record the run of schedule {Id}: {Error}", schedule.Id, update.Error);
            }
        }
    }
}
