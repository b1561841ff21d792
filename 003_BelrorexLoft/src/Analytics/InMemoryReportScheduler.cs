/*
 * Keeps report schedules in a concurrent dictionary, optionally mirrors them to a schedule store,
 * and turns a schedule into rendered report bytes that can be emailed to its recipients. A run
 * looks the schedule up in memory first and then in the store, renders it over its lookback
 * window, emails it, records the run and saves the updated schedule back into memory. Rendering
 * tries a registered template plus a renderer for the requested format, and otherwise builds a
 * plain HTML page from dashboard data. Every optional collaborator may be null, and the methods
 * skip the steps that need it.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Analytics.Reports;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// In-memory report scheduler implementation.
/// Holds schedules in memory (no database dependency).
/// For production, replace with a database-backed scheduler.
/// </summary>
public sealed class InMemoryReportScheduler : IReportScheduler
{
    private readonly IAnalyticsQueryEngine _queryEngine;
    private readonly IEnumerable<IReportTemplate> _templates;
    private readonly IEnumerable<IReportRenderer> _renderers;
    private readonly IReportScheduleStore? _store;
    private readonly ILoftEmailSender? _emailSender;
    private readonly LoftEmailDeliveryOptions _emailOptions;
    private readonly ILogger<InMemoryReportScheduler> _logger;
    /// <summary>
    /// Keyed by schedule Id, so registering the same Id again replaces the earlier entry. This map
    /// is the only schedule list that GetSchedules returns.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ReportSchedule> _schedules = new();

    public InMemoryReportScheduler(
        IAnalyticsQueryEngine queryEngine,
        ILogger<InMemoryReportScheduler> logger,
        IEnumerable<IReportTemplate>? templates = null,
        IEnumerable<IReportRenderer>? renderers = null,
        IReportScheduleStore? store = null,
        ILoftEmailSender? emailSender = null,
        LoftEmailDeliveryOptions? emailOptions = null)
    {
        _queryEngine = queryEngine;
        _logger = logger;
        // A missing template or renderer list becomes an empty sequence, so each lookup finds
        // nothing and rendering falls through to the dashboard HTML path.
        _templates = templates ?? Enumerable.Empty<IReportTemplate>();
        _renderers = renderers ?? Enumerable.Empty<IReportRenderer>();
        _store = store;
        _emailSender = emailSender;
        // A default options object is created when none is given, so the sender address is read
        // from those defaults.
        _emailOptions = emailOptions ?? new LoftEmailDeliveryOptions();
    }

    /// <inheritdoc />
    public async Task<Result> ScheduleReportAsync(ReportSchedule schedule, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(schedule.Name))
        {
            return Result.Failure("Schedule name is required");
        }

        if (string.IsNullOrWhiteSpace(schedule.CronExpression))
        {
            return Result.Failure("Cron expression is required");
        }

        // The schedule is held in memory before persisting, so a store failure is only logged and
        // the method still reports success.
        _schedules[schedule.Id] = schedule;
        if (_store is not null)
        {
            // The store is initialised before each save. The token is not passed to that call.
            await _store.InitializeAsync();
            var saveResult = await _store.SaveScheduleAsync(schedule, ct);
            if (saveResult.IsFailure)
            {
                _logger.LogWarning("Failed to persist schedule: {Error}", saveResult.Error);
            }
        }
        _logger.LogInformation("Report schedule registered: {Name} ({Id})", schedule.Name, schedule.Id);

        return Result.Success();
    }

    /// <inheritdoc />
    public async Task<Result> GenerateReportNowAsync(Guid scheduleId, CancellationToken ct = default)
    {
        // Find the schedule
        ReportSchedule? schedule = null;
        // The store is consulted only on a memory miss. A schedule found there is added to memory
        // at the end of a successful run.
        if (!_schedules.TryGetValue(scheduleId, out schedule) && _store is not null)
        {
            await _store.InitializeAsync();
            var storeResult = await _store.GetScheduleAsync(scheduleId, ct);
            if (storeResult.IsSuccess)
                schedule = storeResult.Value;
        }

        if (schedule is null)
        {
            return Result.Failure($"Schedule {scheduleId} not found");
        }

        var now = DateTimeOffset.UtcNow;
        // The window ends now and reaches back by the definition's lookback. For example, a
        // 24-hour lookback at 10:00 UTC covers 10:00 the previous day to 10:00 today.
        var start = now - schedule.Definition.LookbackWindow;

        // Render the report
        var renderResult = await RenderReportAsync(schedule.Definition, start, now, schedule.Format, ct);
        if (renderResult.IsFailure)
        {
            // A render failure returns before anything is emailed, recorded or updated, so
            // LastRunAt stays unchanged.
            return Result.Failure(renderResult.Error);
        }

        var bytes = renderResult.Value;

        _logger.LogInformation(
            "Report generated for schedule {Name} ({Id}), {Bytes} bytes",
            schedule.Name, schedule.Id, bytes.Length);

        // Record the run
        var run = new ReportRunHistory
        {
            ScheduleId = scheduleId,
            StartedAt = DateTime.UtcNow,
            CompletedAt = DateTime.UtcNow,
            Status = "success",
            Format = schedule.Format,
            FileSizeBytes = bytes.Length,
        };

        // Deliver via email if recipients configured and email sender available
        if (schedule.Recipients.Count > 0)
        {
            // Returns how many recipients were notified. This is zero when no sender is configured
            // or the send fails, and the run is still recorded as a success.
            var notified = await DeliverReportViaEmailAsync(bytes, schedule.Format, schedule.Name, schedule.Recipients, ct);
            // The run is a record, so the 'with' expression makes a copy that carries the notified
            // count.
            run = run with { RecipientsNotified = notified };
        }

        // Record run in persistent store
        if (_store is not null)
        {
            // A failure to record the run is logged and does not fail the generation.
            var recordResult = await _store.RecordRunAsync(run, ct);
            if (recordResult.IsFailure)
            {
                _logger.LogWarning("Failed to record run: {Error}", recordResult.Error);
            }
        }

        // Update last run time in memory
        _schedules[scheduleId] = schedule with { LastRunAt = DateTime.UtcNow };

        return Result.Success();
    }

    /// <inheritdoc />
    public async Task<Result<byte[]>> RenderReportAsync(
        ReportDefinition definition,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken ct = default)
    {
        // This overload always renders HTML.
        return await RenderReportAsync(definition, start, end, "html", ct);
    }

    /// <inheritdoc />
    public async Task<Result<byte[]>> RenderReportAsync(
        ReportDefinition definition,
        DateTimeOffset start,
        DateTimeOffset end,
        string format,
        CancellationToken ct = default)
    {
        // Try to use a registered template + renderer pair
        var template = ResolveTemplate(definition.Template);
        if (template is not null)
        {
            // The query engine is handed to the template, which builds the renderer-neutral
            // content for the window.
            var contentResult = await template.BuildContentAsync(_queryEngine, definition, start, end, ct);
            if (contentResult.IsFailure)
            {
                return Result<byte[]>.Failure(contentResult.Error);
            }

            var targetFormat = ParseFormat(format);
            // The first renderer whose Format matches is used. If none matches, control drops to
            // the fallback even though a template was found.
            var renderer = _renderers.FirstOrDefault(r => r.Format == targetFormat);
            if (renderer is not null)
            {
                return await renderer.RenderAsync(contentResult.Value, ct);
            }
        }

        // Fallback: render the dashboard data as a simple HTML report
        var dashboardResult = await _queryEngine.GetDashboardAsync(
            definition.Template, start, end, definition.OrgId, ct);

        // The fallback treats the template name as a dashboard name scoped to the definition's
        // organisation.
        if (dashboardResult.IsFailure)
        {
            return Result<byte[]>.Failure(dashboardResult.Error);
        }

        var html = RenderDashboardHtml(dashboardResult.Value, start, end);
        // The fallback is always HTML, so a request for any other format fails here rather than
        // returning HTML bytes under a .pdf or .xlsx label.
        if (ParseFormat(format) != ReportFormat.Html)
        {
            return Result<byte[]>.Failure($"No renderer available for report format '{format}'");
        }
        return Result<byte[]>.Success(System.Text.Encoding.UTF8.GetBytes(html));
    }

    /// <inheritdoc />
    public IReadOnlyList<ReportSchedule> GetSchedules()
    {
        // Returns a copied list, so later changes to the dictionary do not show up in a list
        // already handed out.
        return _schedules.Values.ToList().AsReadOnly();
    }

    /// <summary>
    /// Names match case-insensitively, and the first template in registration order wins.
    /// "overview" also resolves to a template named exactly "interface-health", and that alias is
    /// matched case-sensitively.
    /// </summary>
    private IReportTemplate? ResolveTemplate(string templateName) =>
        _templates.FirstOrDefault(t =>
            t.TemplateName.Equals(templateName, StringComparison.OrdinalIgnoreCase) ||
            (templateName == "overview" && t.TemplateName == "interface-health"));

    /// <summary>
    /// Anything that is not a known name maps to Html. For example, "PDF" gives Pdf, "xlsx" gives
    /// Excel, and "csv" or "" gives Html. A null format throws.
    /// </summary>
    private static ReportFormat ParseFormat(string format) => format.ToLowerInvariant() switch
    {
        "pdf" => ReportFormat.Pdf,
        "excel" or "xlsx" => ReportFormat.Excel,
        _ => ReportFormat.Html,
    };

    private async Task<int> DeliverReportViaEmailAsync(
        byte[] reportBytes,
        string format,
        string reportName,
        IReadOnlyList<string> recipients,
        CancellationToken ct)
    {
        // With no sender the report is silently not delivered, apart from this warning, and zero
        // recipients are counted.
        if (_emailSender is null)
        {
            _logger.LogWarning("No SendGrid email transport configured for report delivery");
            return 0;
        }

        // The extension and content type use the same format names as ParseFormat, so the
        // attachment label agrees with the renderer that was chosen.
        var extension = format.ToLowerInvariant() switch
        {
            "pdf" => ".pdf",
            "excel" or "xlsx" => ".xlsx",
            _ => ".html",
        };
        var contentType = format.ToLowerInvariant() switch
        {
            "pdf" => "application/pdf",
            "excel" or "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            _ => "text/html",
        };

        // A single message goes to all recipients. The report name is HTML-encoded in the body and
        // stripped of invalid file-name characters in the attachment name, and both the subject
        // and file name carry the current UTC date.
        var send = await _emailSender.SendAsync(new LoftEmailMessage(_emailOptions.FromAddress, recipients, $"Loft Report: {reportName} - {DateTime.UtcNow:yyyy-MM-dd}", $"<p>Your scheduled report <strong>{System.Net.WebUtility.HtmlEncode(reportName)}</strong> is attached.</p>", [new LoftEmailAttachment($"{SanitizeFileName(reportName)}-{DateTime.UtcNow:yyyy-MM-dd}{extension}", contentType, reportBytes)]), ct);
        if (send.IsFailure)
        {
            _logger.LogWarning("Email delivery failed: {Error}", send.Error);
            return 0;
        }

        _logger.LogInformation("Report delivered to {Count} recipients", recipients.Count);
        // A successful send counts every recipient as notified, because only one result comes back
        // for the whole message.
        return recipients.Count;
    }

    private static string SanitizeFileName(string name)
    {
        // Splitting on the invalid characters and joining the pieces deletes them. For example,
        // "Ops/Daily" becomes "OpsDaily". The set of invalid characters depends on the platform.
        return string.Concat(name.Split(Path.GetInvalidFileNameChars()));
    }

    private static string RenderDashboardHtml(DashboardData dashboard, DateTimeOffset start, DateTimeOffset end)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("<!DOCTYPE html>");
        // Styles are inlined in the page so it displays on its own, for example as an email
        // attachment.
        builder.AppendLine("<html><head><meta charset=\"utf-8\"><style>");
        builder.AppendLine("body{font-family:Arial,sans-serif;max-width:800px;margin:0 auto;padding:20px;color:#333}");
        builder.AppendLine("table{border-collapse:collapse;width:100%;margin:16px 0}");
        builder.AppendLine("th,td{padding:8px 12px;border:1px solid #ddd;text-align:left}");
        builder.AppendLine("th{background:#f5f5f5;font-weight:600}");
        builder.AppendLine("h1{color:#0e3e66}h2{color:#333;border-bottom:1px solid #eee;padding-bottom:8px}");
        builder.AppendLine(".footer{color:#999;font-size:12px;margin-top:32px;border-top:1px solid #eee;padding-top:12px}");
        builder.AppendLine("</style></head><body>");
        builder.AppendLine($"<h1>Loft Analytics Report: {System.Net.WebUtility.HtmlEncode(dashboard.Template)}</h1>");
        // Both ends of the period are printed to the minute with a UTC label.
        builder.AppendLine($"<p>Period: {start:yyyy-MM-dd HH:mm} to {end:yyyy-MM-dd HH:mm} UTC</p>");

        // Summary section
        if (dashboard.Summary.Rows.Count > 0)
        {
            // Each section is written only when it has rows, so an empty dashboard yields just the
            // heading, period and footer.
            builder.AppendLine("<h2>Interface Summary</h2>");
            builder.AppendLine("<table><tr><th>Interface</th><th>Total</th><th>Passed</th><th>Failed</th><th>Avg ms</th></tr>");
            foreach (var row in dashboard.Summary.Rows)
            {
                // The interface Id stands in when the name is null. N0 adds group separators in
                // the current culture, so 12345 shows as "12,345" under en-US, and F1 shows the
                // average with one decimal.
                builder.AppendLine($"<tr><td>{System.Net.WebUtility.HtmlEncode(row.InterfaceName ?? row.InterfaceId.ToString())}</td>" +
                    $"<td>{row.MessagesTotal:N0}</td><td>{row.MessagesPassed:N0}</td>" +
                    $"<td>{row.MessagesFailed:N0}</td><td>{row.AvgProcessingMs:F1}</td></tr>");
            }
            builder.AppendLine("</table>");
        }

        // Top failing
        if (dashboard.TopFailing.Items.Count > 0)
        {
            builder.AppendLine("<h2>Top Failing Interfaces</h2>");
            builder.AppendLine("<table><tr><th>Rank</th><th>Interface</th><th>Failures</th></tr>");
            foreach (var item in dashboard.TopFailing.Items)
            {
                builder.AppendLine($"<tr><td>{item.Rank}</td>" +
                    $"<td>{System.Net.WebUtility.HtmlEncode(item.InterfaceName ?? item.InterfaceId.ToString())}</td>" +
                    $"<td>{item.Value:F0}</td></tr>");
            }
            builder.AppendLine("</table>");
        }

        // The footer time is when the HTML was built, not the end of the report period.
        builder.AppendLine($"<p class=\"footer\">Generated at {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss} UTC by Belrorex Loft</p>");
        builder.AppendLine("</body></html>");
        return builder.ToString();
    }
}
