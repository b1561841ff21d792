/*
 * Builds the trading partner scorecard by running one filtered query and two hourly time-series
 * queries over the same interface, org and period. Each query that succeeds with data adds
 * sections in a fixed order: a table and metrics from the filtered rows, then an error trend and a
 * volume trend. Failed or empty queries are skipped without error, and a placeholder section
 * stands in when nothing was added.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Analytics.Reports;

/// <summary>
/// Built-in report template for trading partner scorecard.
/// Provides a performance summary per partner over a selected period.
/// </summary>
public sealed class TradingPartnerScorecardTemplate : IReportTemplate
{
    /// <summary>
    /// Identifier used to select this template, separate from the human-readable DisplayName that
    /// becomes the report title.
    /// </summary>
    public string TemplateName => "partner-scorecard";
    public string DisplayName => "Trading Partner Scorecard";

    public async Task<Result<ReportContent>> BuildContentAsync(
        IAnalyticsQueryEngine queryEngine,
        ReportDefinition definition, DateTimeOffset start, DateTimeOffset end,
        CancellationToken ct = default)
    {
        var sections = new List<ReportSection>();

        // Asks for at most 100 rows, so the table and the totals below cover only the rows
        // returned.
        var filteredResult = await queryEngine.QueryFilteredAsync(new FilterQuery
        {
            InterfaceId = definition.InterfaceId,
            OrgId = definition.OrgId,
            Since = start,
            Until = end,
            Limit = 100
        }, ct);

        // A failed query and an empty result are treated alike: neither the table nor the metrics
        // section is added.
        if (filteredResult.IsSuccess && filteredResult.Value.Rows.Count > 0)
        {
            var headers = new[] { "Interface", "Total", "Passed", "Failed", "Avg ms" };
            // Cells follow the header order; a missing interface name falls back to the ID, and a
            // null average shows as a dash.
            var rows = filteredResult.Value.Rows.Select(r => (IReadOnlyList<string>)new[]
            {
                r.InterfaceName ?? r.InterfaceId.ToString(),
                r.MessagesTotal.ToString("N0"),
                r.MessagesPassed.ToString("N0"),
                r.MessagesFailed.ToString("N0"),
                r.AvgProcessingMs?.ToString("F1") ?? "—"
            }.ToList().AsReadOnly()).ToList();

            sections.Add(new TableSection { Title = "Partner Summary", Headers = headers, Rows = rows });

            // Compute summary metrics
            var totalMessages = filteredResult.Value.Rows.Sum(r => r.MessagesTotal);
            var totalFailed = filteredResult.Value.Rows.Sum(r => r.MessagesFailed);
            // The zero-message guard avoids dividing by zero; for example, 5 failed of 200 total
            // gives 2.5, rendered as "2.5%".
            var errorRate = totalMessages > 0 ? (double)totalFailed / totalMessages * 100 : 0;

            sections.Add(new SummaryMetricSection
            {
                Title = "Scorecard Metrics",
                Metrics = new[]
                {
                    new KeyValuePair<string, string>("Total Messages", totalMessages.ToString("N0")),
                    new KeyValuePair<string, string>("Failed Messages", totalFailed.ToString("N0")),
                    new KeyValuePair<string, string>("Error Rate", $"{errorRate:F1}%")
                }
            });
        }

        // Time series: messages_failed trend
        var failedTrend = await queryEngine.QueryTimeSeriesAsync(new TimeSeriesQuery
        {
            InterfaceId = definition.InterfaceId,
            OrgId = definition.OrgId,
            Since = start, Until = end,
            Granularity = "1h", Metric = "messages_failed"
        }, ct);

        // An empty series is skipped rather than rendered as a blank chart.
        if (failedTrend.IsSuccess && failedTrend.Value.DataPoints.Count > 0)
        {
            sections.Add(new TimeSeriesSection
            {
                Title = "Error Trend",
                Metric = failedTrend.Value.Metric,
                DataPoints = failedTrend.Value.DataPoints
            });
        }

        // Time series: messages_total trend for volume context
        var volumeTrend = await queryEngine.QueryTimeSeriesAsync(new TimeSeriesQuery
        {
            InterfaceId = definition.InterfaceId,
            OrgId = definition.OrgId,
            Since = start, Until = end,
            Granularity = "1h", Metric = "messages_total"
        }, ct);

        // Volume is charted separately from errors, and like the error trend it is omitted when
        // the query fails or returns no points.
        if (volumeTrend.IsSuccess && volumeTrend.Value.DataPoints.Count > 0)
        {
            sections.Add(new TimeSeriesSection
            {
                Title = "Volume Trend",
                Metric = volumeTrend.Value.Metric,
                DataPoints = volumeTrend.Value.DataPoints
            });
        }

        // Any one added section suppresses the placeholder, so a report with only a volume trend
        // carries no "No Data" notice.
        if (sections.Count == 0)
        {
            sections.Add(new SummaryMetricSection
            {
                Title = "No Data Available",
                Metrics = new[] { new KeyValuePair<string, string>("Status", "No data found for the selected partner and period.") }
            });
        }

        // Success is returned even when every query failed; those failures show up only as missing
        // sections.
        return Result<ReportContent>.Success(new ReportContent
        {
            Title = DisplayName, PeriodStart = start, PeriodEnd = end,
            GeneratedAt = DateTimeOffset.UtcNow, Sections = sections
        });
    }
}
