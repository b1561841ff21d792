/*
 * Builds the fleet dashboard by merging interface status counts from the interface manager,
 * message totals and alerts from the metrics store, and the analytics engine's 'overview' series
 * and top-failing list. The handler always returns 200. A failed engine call only leaves the
 * series null and the top-failing list empty.
 */
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Loft.Analytics;
using Belrorex.Loft.Metrics;

namespace Belrorex.Bridge.Endpoints;

public static class LoftDashboardEndpoints
{
    public static RouteGroupBuilder MapLoftDashboardEndpoints(this RouteGroupBuilder group)
    {
        // GET /loft/dashboard — aggregated dashboard data
        group.MapGet("/loft/dashboard", async (
            DateTimeOffset? since,
            DateTimeOffset? until,
            [Microsoft.AspNetCore.Mvc.FromServices] IAnalyticsQueryEngine engine,
            [Microsoft.AspNetCore.Mvc.FromServices] ILoftInterfaceManager interfaceManager,
            [Microsoft.AspNetCore.Mvc.FromServices] ILoftMetricsStore metricsStore) =>
        {
            var sinceTime = since ?? DateTimeOffset.UtcNow.AddHours(-24);
            var untilTime = until ?? DateTimeOffset.UtcNow;

            // Get interface counts from the manager
            var interfaces = await interfaceManager.ListAsync();
            // Status strings are compared exactly, so an interface with any other status, such as
            // 'Active', counts only toward TotalInterfaces.
            var activeCount = interfaces.Count(i => i.Status == "active");
            var stoppedCount = interfaces.Count(i => i.Status == "stopped");
            var degradedCount = interfaces.Count(i => i.Status == "degraded");
            var metrics = await metricsStore.GetMetricsAsync();
            var alertCount = await metricsStore.GetAlertCountAsync(TimeSpan.FromHours(24));

            // Get time series from analytics
            TimeSeriesResult? throughputSeries = null;
            TimeSeriesResult? errorSeries = null;
            // These are the fallbacks when the engine call fails: null series and an empty
            // top-failing list instead of an error.
            IReadOnlyList<TopNItem> topFailing = Array.Empty<TopNItem>();

            // The since/until window (24 hours by default) applies only to this call. The metrics
            // store calls use their own fixed 24-hour spans.
            var dashboardResult = await engine.GetDashboardAsync("overview", sinceTime, untilTime);
            if (dashboardResult.IsSuccess)
            {
                throughputSeries = dashboardResult.Value.ThroughputSeries;
                errorSeries = dashboardResult.Value.ErrorSeries;
                topFailing = dashboardResult.Value.TopFailing.Items;
            }

            // Get recent alerts
            var tailWindow = TimeSpan.FromHours(24);
            var recentAlerts = await metricsStore.GetRecentAlertsAsync(tailWindow);
            // At most ten alerts are kept, in the order the store returns them. Each Id comes from
            // the alert's position in this list, so the first is 'alert-0', and every alert is
            // marked unacknowledged.
            var alerts = recentAlerts.Take(10).Select((a, i) => new AlertResponse
            {
                Id = $"alert-{i}",
                FilePath = a.FilePath,
                Severity = a.Severity,
                Summary = a.Summary,
                Timestamp = a.Timestamp,
                ErrorCount = a.ErrorCount,
                WarningCount = a.WarningCount,
                MessageType = a.MessageType,
                SendingApplication = a.SendingApplication,
                Details = a.Details,
                Acknowledged = false
            }).ToList();

            // Active interfaces are reported as healthy and stopped ones as down. TotalMessages24h
            // and OverallErrorRate are copied from the store metrics, which are fetched without
            // the request's window.
            var response = new DashboardResponse
            {
                Summary = new FleetHealthSummary
                {
                    TotalInterfaces = interfaces.Count,
                    HealthyInterfaces = activeCount,
                    DegradedInterfaces = degradedCount,
                    DownInterfaces = stoppedCount,
                    TotalMessages24h = metrics.TotalMessagesProcessed,
                    OverallErrorRate = metrics.ErrorRate,
                    AvgProcessingMs = 0
                },
                ThroughputSeries = throughputSeries,
                ErrorSeries = errorSeries,
                TopFailing = topFailing,
                RecentAlerts = alerts
            };

            return Results.Ok(ApiResponse<DashboardResponse>.Ok(response));
        });

        return group;
    }
}
