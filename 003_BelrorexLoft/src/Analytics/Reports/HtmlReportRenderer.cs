/*
 * Turns a ReportContent into a single self-contained HTML page and returns its UTF-8 bytes wrapped
 * in a Result. A fixed style block comes first, then the title and period, then one block per
 * section in list order, handled by the four Render helpers, and finally a footer with the
 * generation time. Every helper appends to the same StringBuilder. Free text is HTML-encoded
 * through Encode, while dates and numbers formatted here are written directly.
 */
using System.Net;
using Belrorex.Core;

namespace Belrorex.Loft.Analytics.Reports;

/// <summary>
/// Renders report content as a styled HTML email body.
/// No external CSS framework — self-contained inline styles for email client compatibility.
/// </summary>
public sealed class HtmlReportRenderer : IReportRenderer
{
    public ReportFormat Format => ReportFormat.Html;
    public string FileExtension => ".html";
    public string MimeType => "text/html";

    /// <summary>
    /// Runs synchronously and returns a completed task. Any exception becomes a failed Result
    /// carrying the exception's message.
    /// </summary>
    public Task<Result<byte[]>> RenderAsync(ReportContent content, CancellationToken ct = default)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            // The declared utf-8 charset matches the UTF8.GetBytes encoding used for the returned
            // bytes.
            sb.AppendLine("<html><head><meta charset=\"utf-8\"><style>");
            sb.AppendLine("body{font-family:Arial,sans-serif;max-width:800px;margin:0 auto;padding:20px;color:#333}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;margin:16px 0}");
            sb.AppendLine("th,td{padding:8px 12px;border:1px solid #ddd;text-align:left}");
            sb.AppendLine("th{background:#f5f5f5;font-weight:600}");
            sb.AppendLine("h1{color:#0e3e66}h2{color:#333;border-bottom:1px solid #eee;padding-bottom:8px}");
            sb.AppendLine(".footer{color:#999;font-size:12px;margin-top:32px;border-top:1px solid #eee;padding-top:12px}");
            sb.AppendLine(".metric-grid{display:grid;grid-template-columns:auto 1fr;gap:4px 16px;margin:8px 0}");
            sb.AppendLine(".metric-key{font-weight:600}.metric-val{color:#555}");
            sb.AppendLine("</style></head><body>");

            sb.AppendLine($"<h1>{Encode(content.Title)}</h1>");
            // As in the Excel output, the UTC label is fixed and the timestamps are printed
            // without conversion.
            sb.AppendLine($"<p>Period: {content.PeriodStart:yyyy-MM-dd HH:mm} to {content.PeriodEnd:yyyy-MM-dd HH:mm} UTC</p>");

            // This message is shown only when the list is empty; in that case the loop below
            // writes nothing.
            if (content.Sections.Count == 0)
            {
                sb.AppendLine("<p><em>No data available for the selected period.</em></p>");
            }

            foreach (var section in content.Sections)
            {
                // Sections are emitted in list order. Types other than these four are skipped
                // silently.
                switch (section)
                {
                    case TableSection table:
                        RenderTable(sb, table);
                        break;

                    case TimeSeriesSection ts:
                        RenderTimeSeries(sb, ts);
                        break;

                    case TopNSection topN:
                        RenderTopN(sb, topN);
                        break;

                    case SummaryMetricSection summary:
                        RenderSummary(sb, summary);
                        break;
                }
            }

            sb.AppendLine($"<p class=\"footer\">Generated at {content.GeneratedAt:yyyy-MM-dd HH:mm:ss} UTC by Belrorex Loft</p>");
            sb.AppendLine("</body></html>");

            return Task.FromResult(Result<byte[]>.Success(System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
        }
        catch (Exception ex)
        {
            return Task.FromResult(Result<byte[]>.Failure($"HTML generation failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// Header cells come from Headers and body cells from each row, so rows of uneven length give
    /// ragged table rows.
    /// </summary>
    private static void RenderTable(System.Text.StringBuilder sb, TableSection table)
    {
        sb.AppendLine($"<h2>{Encode(table.Title)}</h2>");
        sb.AppendLine("<table><tr>");
        foreach (var header in table.Headers)
            sb.Append($"<th>{Encode(header)}</th>");
        sb.AppendLine("</tr>");
        foreach (var row in table.Rows)
        {
            sb.Append("<tr>");
            foreach (var cell in row)
                sb.Append($"<td>{Encode(cell ?? "")}</td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");
    }

    private static void RenderTimeSeries(System.Text.StringBuilder sb, TimeSeriesSection ts)
    {
        sb.AppendLine($"<h2>{Encode(ts.Title)}</h2>");
        // Returning early here is needed because Min, Max and Average throw on an empty sequence.
        if (ts.DataPoints.Count == 0)
        {
            sb.AppendLine("<p><em>No data points.</em></p>");
            return;
        }
        // Render as summary stats since HTML doesn't render charts without JS
        var values = ts.DataPoints.Select(dp => dp.Value).ToList();
        // The statistics cover every point; "Latest" is simply the last point in list order.
        sb.AppendLine($"<p>Min: {values.Min():F1} | Max: {values.Max():F1} | Avg: {values.Average():F1} | Latest: {values.Last():F1}</p>");
        sb.AppendLine("<table><tr><th>Time</th><th>Value</th></tr>");
        // Only the newest points go into the table. For example, 100 points give the last 24 rows,
        // while 10 points give all 10.
        foreach (var dp in ts.DataPoints.TakeLast(Math.Min(24, ts.DataPoints.Count)))
        {
            sb.AppendLine($"<tr><td>{dp.Bucket:yyyy-MM-dd HH:mm}</td><td>{dp.Value:F1}</td></tr>");
        }
        sb.AppendLine("</table>");
    }

    private static void RenderTopN(System.Text.StringBuilder sb, TopNSection topN)
    {
        sb.AppendLine($"<h2>{Encode(topN.Title)}</h2>");
        sb.AppendLine("<table><tr><th>Rank</th><th>Interface</th><th>Value</th></tr>");
        foreach (var item in topN.Items)
        {
            // F0 rounds the value to a whole number, so 41.6 shows as 42. A missing name falls
            // back to the InterfaceId.
            sb.AppendLine($"<tr><td>{item.Rank}</td><td>{Encode(item.InterfaceName ?? item.InterfaceId.ToString())}</td><td>{item.Value:F0}</td></tr>");
        }
        sb.AppendLine("</table>");
    }

    private static void RenderSummary(System.Text.StringBuilder sb, SummaryMetricSection summary)
    {
        sb.AppendLine($"<h2>{Encode(summary.Title)}</h2>");
        sb.AppendLine("<div class=\"metric-grid\">");
        foreach (var (key, value) in summary.Metrics)
        {
            // Each key and value becomes one row of the two-column metric-grid, and both are
            // HTML-encoded.
            sb.AppendLine($"<span class=\"metric-key\">{Encode(key)}</span><span class=\"metric-val\">{Encode(value)}</span>");
        }
        sb.AppendLine("</div>");
    }

    /// <summary>
    /// WebUtility.HtmlEncode escapes characters such as &lt;, &gt; and &amp;, so report text cannot
    /// inject markup.
    /// </summary>
    private static string Encode(string value) => WebUtility.HtmlEncode(value);
}
