/*
 * Registers the loft analytics HTTP routes on a route group, with each handler turning
 * query-string, route or JSON body input into a query object for IAnalyticsQueryEngine or a
 * schedule for IReportScheduler. Read handlers fill in defaults for absent parameters, call the
 * service once and wrap the outcome in ApiResponse, sending failures as 400 with the error's
 * message and a route-specific code. The CSV export repeats the time-series query and then writes
 * the result through CsvExporter instead of returning JSON. The handlers share no state, and the
 * method hands back the same group so registration can be chained.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Core;
using Belrorex.Loft.Analytics;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// Pgπ (Loft Analytics) REST endpoints under /api/loft/analytics/*.
/// </summary>
public static class AnalyticsEndpoints
{
    /// <summary>
    /// Extends the group passed in, so each path below is relative to that group's prefix.
    /// </summary>
    public static RouteGroupBuilder MapAnalyticsEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/loft/analytics/timeseries", async (
            [FromQuery] Guid? interfaceId,
            [FromQuery] DateTimeOffset? since,
            [FromQuery] DateTimeOffset? until,
            [FromQuery] string? granularity,
            [FromQuery] string? metric,
            [FromServices] IAnalyticsQueryEngine engine) =>
        {
            // Defaults are computed per request from two separate UtcNow reads, so a call at 12:00
            // UTC with no bounds covers 12:00 the previous day to 12:00. If only since is given,
            // until still defaults to now.
            var query = new TimeSeriesQuery
            {
                InterfaceId = interfaceId,
                Since = since ?? DateTimeOffset.UtcNow.AddHours(-24),
                Until = until ?? DateTimeOffset.UtcNow,
                Granularity = granularity ?? "1h",
                Metric = metric ?? "messages_total"
            };

            var result = await engine.QueryTimeSeriesAsync(query);
            // Every query failure becomes 400 with code QUERY_ERROR, so clients cannot tell a bad
            // parameter from an engine fault by status alone.
            return result.IsSuccess
                ? Results.Ok(ApiResponse<TimeSeriesResult>.Ok(result.Value))
                : Results.BadRequest(ApiResponse<TimeSeriesResult>.Fail("QUERY_ERROR", result.Error.Message));
        });

        group.MapGet("/loft/analytics/topn", async (
            [FromQuery] DateTimeOffset? since,
            [FromQuery] DateTimeOffset? until,
            [FromQuery] string? metric,
            [FromQuery] int? n,
            [FromQuery] Guid? orgId,
            [FromServices] IAnalyticsQueryEngine engine) =>
        {
            // TopN defaults differ from the time-series route: the metric is messages_failed and N
            // is 10, with no upper bound applied here.
            var query = new TopNQuery
            {
                Since = since ?? DateTimeOffset.UtcNow.AddHours(-24),
                Until = until ?? DateTimeOffset.UtcNow,
                Metric = metric ?? "messages_failed",
                N = n ?? 10,
                OrgId = orgId
            };

            var result = await engine.QueryTopNAsync(query);
            return result.IsSuccess
                ? Results.Ok(ApiResponse<TopNResult>.Ok(result.Value))
                : Results.BadRequest(ApiResponse<TopNResult>.Fail("QUERY_ERROR", result.Error.Message));
        });

        group.MapPost("/loft/analytics/query", async (
            AnalyticsFilterRequest request,
            [FromServices] IAnalyticsQueryEngine engine) =>
        {
            // Body fields are copied as sent with no defaults, unlike the GET routes, so missing
            // values reach the engine unchanged.
            var query = new FilterQuery
            {
                InterfaceId = request.InterfaceId,
                OrgId = request.OrgId,
                Since = request.Since,
                Until = request.Until,
                MessageType = request.MessageType,
                ValidationStatus = request.ValidationStatus,
                Limit = request.Limit,
                Offset = request.Offset
            };

            var result = await engine.QueryFilteredAsync(query);
            return result.IsSuccess
                ? Results.Ok(ApiResponse<FilteredResult>.Ok(result.Value))
                : Results.BadRequest(ApiResponse<FilteredResult>.Fail("QUERY_ERROR", result.Error.Message));
        });

        group.MapGet("/loft/analytics/dashboards/{template}", async (
            string template,
            [FromQuery] DateTimeOffset? since,
            [FromQuery] DateTimeOffset? until,
            [FromQuery] Guid? orgId,
            [FromServices] IAnalyticsQueryEngine engine) =>
        {
            // The template route segment goes to the engine as a plain string, and the same
            // 24-hour default window applies.
            var result = await engine.GetDashboardAsync(
                template,
                since ?? DateTimeOffset.UtcNow.AddHours(-24),
                until ?? DateTimeOffset.UtcNow,
                orgId);

            return result.IsSuccess
                ? Results.Ok(ApiResponse<DashboardData>.Ok(result.Value))
                : Results.BadRequest(ApiResponse<DashboardData>.Fail("QUERY_ERROR", result.Error.Message));
        });

        group.MapPost("/loft/analytics/reports/schedule", async (
            ScheduleReportRequest request,
            [FromServices] IReportScheduler scheduler) =>
        {
            // Only the name is checked here; cron expression, recipients and format go to the
            // scheduler unvalidated.
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest(ApiResponse<ReportSchedule>.Fail("VALIDATION_ERROR", "Name is required"));

            // LookbackHours becomes a TimeSpan, so 24 gives a one-day window. OrgId is set on both
            // the schedule and its definition.
            var schedule = new ReportSchedule
            {
                OrgId = request.OrgId,
                Name = request.Name,
                CronExpression = request.CronExpression,
                Definition = new ReportDefinition
                {
                    Template = request.Template,
                    InterfaceId = request.InterfaceId,
                    OrgId = request.OrgId,
                    LookbackWindow = TimeSpan.FromHours(request.LookbackHours)
                },
                Recipients = request.Recipients,
                Format = request.Format
            };

            var result = await scheduler.ScheduleReportAsync(schedule);
            // On success the Location header uses schedule.Id as read after ScheduleReportAsync
            // returns, and the body echoes the whole schedule.
            return result.IsSuccess
                ? Results.Created($"/api/loft/analytics/reports/{schedule.Id}", ApiResponse<ReportSchedule>.Ok(schedule))
                : Results.BadRequest(ApiResponse<ReportSchedule>.Fail("SCHEDULE_ERROR", result.Error.Message));
        });

        group.MapPost("/loft/analytics/reports/generate", async (
            GenerateReportRequest request,
            [FromServices] IReportScheduler scheduler) =>
        {
            var result = await scheduler.GenerateReportNowAsync(request.ScheduleId);
            // Success returns only true; the generated report itself is not part of the response.
            return result.IsSuccess
                ? Results.Ok(ApiResponse<bool>.Ok(true))
                : Results.BadRequest(ApiResponse<bool>.Fail("GENERATE_ERROR", result.Error.Message));
        });

        group.MapGet("/loft/analytics/export/csv", async (
            [FromQuery] Guid? interfaceId,
            [FromQuery] DateTimeOffset? since,
            [FromQuery] DateTimeOffset? until,
            [FromQuery] string? granularity,
            [FromQuery] string? metric,
            [FromServices] IAnalyticsQueryEngine engine) =>
        {
            // Parameters and defaults match the time-series route, so the same query string yields
            // the same data here as CSV.
            var query = new TimeSeriesQuery
            {
                InterfaceId = interfaceId,
                Since = since ?? DateTimeOffset.UtcNow.AddHours(-24),
                Until = until ?? DateTimeOffset.UtcNow,
                Granularity = granularity ?? "1h",
                Metric = metric ?? "messages_total"
            };

            var result = await engine.QueryTimeSeriesAsync(query);
            // A failed query still returns a JSON error body with code EXPORT_ERROR rather than a
            // file.
            if (result.IsFailure)
                return Results.BadRequest(ApiResponse<string>.Fail("EXPORT_ERROR", result.Error.Message));

            var csv = CsvExporter.ExportTimeSeries(result.Value);
            // The download name is fixed and does not reflect the interface, metric or time range.
            return Results.File(csv, "text/csv", "loft-analytics.csv");
        });

        // Returning the group lets callers chain further mappings.
        return group;
    }
}
