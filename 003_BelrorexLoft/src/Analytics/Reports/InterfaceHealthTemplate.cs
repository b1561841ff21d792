/*
 * Builds the interface-health ReportContent from dashboard data returned by the analytics query
 * engine, which either renderer can then draw. A failed dashboard query is passed straight back. A
 * successful one is mapped into, at most, a summary table, throughput and error time series, and a
 * top-failing list, in that order. Each of these is added only if its source has data. If none has
 * data, a single placeholder metric section is added instead, so the content always holds at least
 * one section.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Analytics.Reports;

/// <summary>
/// Report template for interface health — covers transmission counts,
/// success/failure rates, latency stats, and top failing interfaces.
/// </summary>
public sealed class InterfaceHealthTemplate : IReportTemplate
{
    public string TemplateName => "interface-health";
    public string DisplayName => "Interface Health Report";

    public async Task<Result<ReportContent>> BuildContentAsync(
        IAnalyticsQueryEngine queryEngine, ReportDefinition definition,
        DateTimeOffset start, DateTimeOffset end, CancellationToken ct = default)
    {
        // Reuse the existing Dashboard template (interface-health) to build data
        var dashResult = await queryEngine.GetDashboardAsync(
            definition.Template, start, end, definition.OrgId, ct);

        // The dashboard is requested by the definition's Template and OrgId, not by TemplateName.
        // A failure is returned as a failure using the same error text.
        if (dashResult.IsFailure)
            return Result<ReportContent>.Failure(dashResult.Error!);

        var data = dashResult.Value!;

        // Convert dashboard widgets into report sections
        var sections = new List<ReportSection>();

        // Summary table (from the interface-health dashboard's table widget)
        if (data.Summary.Rows.Count > 0)
        {
            var headers = new[] { "Interface", "Total", "Passed", "Failed", "Avg ms" };
            // Counts use the N0 format, which depends on the current culture; for example, 12345
            // becomes "12,345" under en-US. A missing average is shown as an em dash.
            var rows = data.Summary.Rows.Select(r => (IReadOnlyList<string>)new[]
            {
                r.InterfaceName ?? r.InterfaceId.ToString(),
                r.MessagesTotal.ToString("N0"),
                r.MessagesPassed.ToString("N0"),
                r.MessagesFailed.ToString("N0"),
                r.AvgProcessingMs?.ToString("F1") ?? "—"
            }.ToList().AsReadOnly()).ToList();

            sections.Add(new TableSection
            {
                Title = "Interface Summary",
                Headers = headers,
                Rows = rows
            });
        }

        // Throughput time series
        if (data.ThroughputSeries.DataPoints.Count > 0)
        {
            // The metric name and data points are taken directly from the dashboard series; the
            // title here is fixed.
            sections.Add(new TimeSeriesSection
            {
                Title = "Throughput Over Time",
                Metric = data.ThroughputSeries.Metric,
                DataPoints = data.ThroughputSeries.DataPoints
            });
        }

        // Error rate time series
        if (data.ErrorSeries.DataPoints.Count > 0)
        {
            sections.Add(new TimeSeriesSection
            {
                Title = "Errors Over Time",
                Metric = data.ErrorSeries.Metric,
                DataPoints = data.ErrorSeries.DataPoints
            });
        }

        // Top failing interfaces
        if (data.TopFailing.Items.Count > 0)
        {
            // Items are passed through unchanged, so the renderers show them in the order the
            // dashboard returned them.
            sections.Add(new TopNSection
            {
                Title = "Top Failing Interfaces",
                Items = data.TopFailing.Items
            });
        }

        // If no sections were built, add an empty state
        if (sections.Count == 0)
        {
            // Because of this placeholder, the content is never empty. The renderers' own "No data
            // available" messages therefore never appear for this template; instead, Excel lists
            // this section on its Summary sheet and HTML shows it as a metric grid.
            sections.Add(new SummaryMetricSection
            {
                Title = "No Data Available",
                Metrics = new[]
                {
                    new KeyValuePair<string, string>("Status", "No data found for the selected period.")
                }
            });
        }

        // GeneratedAt is taken in UTC, which matches the fixed UTC label both renderers print next
        // to it.
        return Result<ReportContent>.Success(new ReportContent
        {
            Title = DisplayName,
            PeriodStart = start,
            PeriodEnd = end,
            GeneratedAt = DateTimeOffset.UtcNow,
            Sections = sections
        });
    }
}
