/*
 * Builds an SLA report for a definition's interface and organization over a time window, using
 * three sequential analytics queries. A filtered row query feeds a summary section and a
 * per-interface table, and two hourly time-series queries feed the failure and processing-time
 * trends. A section is added only when its query succeeds and returns data, and failed queries are
 * dropped without being reported. If no section results, a single "No Data Available" section
 * stands in, and the method returns Success in every path.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Analytics.Reports;

/// <summary>
/// Built-in SLA Compliance report template.
/// Produces sections: summary metrics, per-interface SLA table,
/// and time series for error and latency trends.
/// </summary>
public sealed class SlaComplianceTemplate : IReportTemplate
{
    public string TemplateName => "sla-compliance";
    public string DisplayName => "SLA Compliance Report";

    public async Task<Result<ReportContent>> BuildContentAsync(
        IAnalyticsQueryEngine queryEngine,
        ReportDefinition definition,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken ct = default)
    {
        // Sections keep insertion order: summary, interface table, error trend, latency trend.
        var sections = new List<ReportSection>();

        // Section 1: Overall summary metrics
        var summaryResult = await queryEngine.QueryFilteredAsync(new FilterQuery
        {
            InterfaceId = definition.InterfaceId,
            OrgId = definition.OrgId,
            Since = start,
            Until = end,
            Limit = 100
        }, ct);

        // A failed query and an empty result are handled alike: both the summary and the table are
        // skipped. Totals cover only the rows returned, which Limit caps at 100.
        if (summaryResult.IsSuccess && summaryResult.Value.Rows.Count > 0)
        {
            // Aggregate overall metrics
            var totalMessages = summaryResult.Value.Rows.Sum(r => r.MessagesTotal);
            var totalPassed = summaryResult.Value.Rows.Sum(r => r.MessagesPassed);
            var totalFailed = summaryResult.Value.Rows.Sum(r => r.MessagesFailed);
            // The rate comes from summed totals, so busy rows weigh more. For example, 90 of 100
            // plus 10 of 10 gives 100/110 = 90.9%, not the 95% mean of the per-row rates. A zero
            // total yields 0.
            var successRate = totalMessages > 0 ? (double)totalPassed / totalMessages * 100 : 0;
            // This is a plain mean of per-row averages, with rows lacking a value excluded. For
            // example, 10 ms over 100 messages and 50 ms over 10 give 30, not a message-weighted
            // figure. DefaultIfEmpty makes an all-null set report 0 instead of throwing.
            var avgLatency = summaryResult.Value.Rows
                .Where(r => r.AvgProcessingMs.HasValue)
                .Select(r => r.AvgProcessingMs!.Value)
                .DefaultIfEmpty(0)
                .Average();

            sections.Add(new SummaryMetricSection
            {
                Title = "SLA Summary",
                Metrics = new[]
                {
                    new KeyValuePair<string, string>("Total Messages", totalMessages.ToString("N0")),
                    new KeyValuePair<string, string>("Success Rate", $"{successRate:F1}%"),
                    new KeyValuePair<string, string>("Failed Messages", totalFailed.ToString("N0")),
                    new KeyValuePair<string, string>("Avg Latency (ms)", $"{avgLatency:F1}")
                }
            });

            // Per-interface table
            var headers = new[] { "Interface", "Total", "Success Rate", "Avg Latency (ms)" };
            var rows = summaryResult.Value.Rows.Select(r =>
            {
                // Rows with no messages show 0.0% rather than dividing by zero.
                var rate = r.MessagesTotal > 0 ? (double)r.MessagesPassed / r.MessagesTotal * 100 : 0;
                return (IReadOnlyList<string>)new List<string>
                {
                    // When no name is present, the interface id is shown.
                    r.InterfaceName ?? r.InterfaceId.ToString(),
                    r.MessagesTotal.ToString("N0"),
                    $"{rate:F1}%",
                    r.AvgProcessingMs?.ToString("F1") ?? "—"
                }.AsReadOnly();
            }).ToList();

            sections.Add(new TableSection
            {
                Title = "SLA by Interface",
                Headers = headers,
                Rows = rows
            });
        }

        // Section 2: Error rate trend
        var errorTrendResult = await queryEngine.QueryTimeSeriesAsync(new TimeSeriesQuery
        {
            InterfaceId = definition.InterfaceId,
            OrgId = definition.OrgId,
            Since = start,
            Until = end,
            Granularity = "1h",
            Metric = "messages_failed"
        }, ct);

        // This runs whether or not the summary query succeeded, so trends can appear without a
        // summary.
        if (errorTrendResult.IsSuccess && errorTrendResult.Value.DataPoints.Count > 0)
        {
            sections.Add(new TimeSeriesSection
            {
                Title = "Error Rate Trend",
                Metric = errorTrendResult.Value.Metric,
                DataPoints = errorTrendResult.Value.DataPoints
            });
        }

        // Section 3: Latency trend
        var latencyTrendResult = await queryEngine.QueryTimeSeriesAsync(new TimeSeriesQuery
        {
            InterfaceId = definition.InterfaceId,
            OrgId = definition.OrgId,
            Since = start,
            Until = end,
            Granularity = "1h",
            Metric = "avg_processing_ms"
        }, ct);

        if (latencyTrendResult.IsSuccess && latencyTrendResult.Value.DataPoints.Count > 0)
        {
            sections.Add(new TimeSeriesSection
            {
                Title = "Latency Trend",
                Metric = latencyTrendResult.Value.Metric,
                DataPoints = latencyTrendResult.Value.DataPoints
            });
        }

        // Fallback: if no data in any section, add informational message
        if (sections.Count == 0)
        {
            // This section is added only when all three queries yielded nothing, so the report is
            // never empty.
            sections.Add(new SummaryMetricSection
            {
                Title = "No Data Available",
                Metrics = new[]
                {
                    new KeyValuePair<string, string>("Status", "No data found for the selected period.")
                }
            });
        }

        // GeneratedAt records the build time in UTC, separate from the requested period bounds.
        var content = new ReportContent
        {
            Title = DisplayName,
            PeriodStart = start,
            PeriodEnd = end,
            GeneratedAt = DateTimeOffset.UtcNow,
            Sections = sections
        };

        return Result<ReportContent>.Success(content);
    }
}
