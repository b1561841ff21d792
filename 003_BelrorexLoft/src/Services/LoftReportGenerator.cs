/*
 * Reads totals, windowed alerts and hourly buckets from the injected metrics store and renders
 * them as either a plain-text or an indented JSON report. Both public methods make the same three
 * store calls in the same order, then format the results independently. The text report formats
 * durations with FormatUptime, and the JSON report serializes an anonymous object with the shared
 * static JsonOptions. Apart from the store reference, the generator keeps no state.
 */
namespace Belrorex.Loft.Services;

using System.Text;
using System.Text.Json;
using Belrorex.Loft.Metrics;

/// <summary>
/// Generates human-readable and JSON reports from monitoring data.
/// </summary>
public class LoftReportGenerator : ILoftReportGenerator
{
    private readonly ILoftMetricsStore _metricsStore;

    public LoftReportGenerator(ILoftMetricsStore metricsStore)
    {
        // Rejecting a null store here lets every report method call it without checks.
        _metricsStore = metricsStore ?? throw new ArgumentNullException(nameof(metricsStore));
    }

    /// <summary>Generates a plain-text report.</summary>
    public async Task<string> GenerateTextReportAsync(TimeSpan since)
    {
        var metrics = await _metricsStore.GetMetricsAsync();
        // Only the alerts and hourly queries receive the window; the summary totals come from a
        // call that takes no arguments.
        var recentAlerts = await _metricsStore.GetRecentAlertsAsync(since, null);
        var hourly = await _metricsStore.GetHourlyMetricsAsync(since);

        var sb = new StringBuilder();
        sb.AppendLine("=== Loft Monitoring Report ===");
        sb.AppendLine();
        sb.AppendLine("--- Summary ---");
        sb.AppendLine($"Total processed : {metrics.TotalMessagesProcessed}");
        sb.AppendLine($"Successes       : {metrics.TotalSuccesses}");
        sb.AppendLine($"Errors          : {metrics.TotalErrors}");
        sb.AppendLine($"Error rate      : {metrics.ErrorRate:F1}%");
        sb.AppendLine($"Uptime          : {FormatUptime(metrics.Uptime)}");
        sb.AppendLine();

        sb.AppendLine("--- Alerts ---");
        sb.AppendLine($"Total alerts in window: {recentAlerts.Count}");
        if (recentAlerts.Count > 0)
        {
            // Groups keep first-appearance order, and the stable descending sort keeps that order
            // for equal counts, so ties near the five-group cutoff favour reasons that appeared
            // earlier.
            var grouped = recentAlerts.GroupBy(a => a.Summary).OrderByDescending(g => g.Count()).Take(5);
            sb.AppendLine("Top failure reasons:");
            foreach (var group in grouped)
                sb.AppendLine($"  [{group.Count()}x] {group.Key}");
        }
        sb.AppendLine();

        // With no hourly buckets the whole section, heading included, is omitted rather than
        // printed empty.
        if (hourly.Count > 0)
        {
            sb.AppendLine("--- Hourly Breakdown ---");
            foreach (var h in hourly.OrderBy(h => h.Hour))
            {
                // Buckets with zero messages report 0 to avoid dividing by zero; for example, 3
                // errors out of 40 messages gives 7.5.
                var rate = h.MessagesProcessed > 0 ? (double)h.Errors / h.MessagesProcessed * 100 : 0;
                sb.AppendLine($"  {h.Hour:yyyy-MM-dd HH:00} | Msgs: {h.MessagesProcessed} | Err: {h.Errors} | Rate: {rate:F1}%");
            }
        }

        return sb.ToString();
    }

    /// <summary>Generates a JSON report.</summary>
    public async Task<string> GenerateJsonReportAsync(TimeSpan since)
    {
        var metrics = await _metricsStore.GetMetricsAsync();
        var recentAlerts = await _metricsStore.GetRecentAlertsAsync(since, null);
        var hourly = await _metricsStore.GetHourlyMetricsAsync(since);

        // The anonymous property names are already camelCase, so the naming policy leaves them
        // unchanged, and casting TotalSeconds to int truncates, so 59.9 seconds becomes 59.
        var report = new
        {
            generatedAt = DateTime.UtcNow.ToString("O"),
            summary = new
            {
                totalProcessed = metrics.TotalMessagesProcessed,
                successes = metrics.TotalSuccesses,
                errors = metrics.TotalErrors,
                errorRatePercent = Math.Round(metrics.ErrorRate, 1),
                uptimeSeconds = (int)metrics.Uptime.TotalSeconds
            },
            alerts = new
            {
                count = recentAlerts.Count,
                items = recentAlerts.Select(a => new
                {
                    timestamp = a.Timestamp.ToString("O"),
                    severity = a.Severity,
                    summary = a.Summary,
                    errors = a.ErrorCount,
                    warnings = a.WarningCount
                }).ToList()
            },
            hourly = hourly.OrderBy(h => h.Hour).Select(h => new
            {
                hour = h.Hour.ToString("yyyy-MM-dd HH:00"),
                processed = h.MessagesProcessed,
                errors = h.Errors,
                successes = h.Successes
            }).ToList()
        };

        return JsonSerializer.Serialize(report, JsonOptions);
    }

    private static string FormatUptime(TimeSpan uptime)
    {
        // Seconds are dropped once uptime reaches a day: 1 day, 2 hours, 5 minutes and 30 seconds
        // prints as "1d 2h 5m", and 90 minutes prints as "1h 30m 0s".
        if (uptime.TotalDays >= 1)
            return $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m";
        if (uptime.TotalHours >= 1)
            return $"{uptime.Hours}h {uptime.Minutes}m {uptime.Seconds}s";
        return $"{uptime.Minutes}m {uptime.Seconds}s";
    }

    /// <summary>
    /// With WhenWritingNull, any null value, such as a missing alert summary, drops its property
    /// from the output instead of writing null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
