/*
 * Turns a ReportContent into an .xlsx workbook and returns its bytes wrapped in a Result. The
 * Summary sheet comes first, with the title, the period and the generation time, followed by each
 * summary-metric section. Then one sheet is added per table, time-series or top-N section, in the
 * order the sections appear. The three sheet helpers share a running sheet counter passed by ref,
 * and SanitizeSheetName uses it to give every sheet a distinct numbered suffix.
 */
using ClosedXML.Excel;
using Belrorex.Core;

namespace Belrorex.Loft.Analytics.Reports;

/// <summary>
/// Renders report content to Excel (.xlsx) using ClosedXML.
/// Produces a multi-sheet workbook: one sheet per table section,
/// one sheet for each time series, and a summary sheet.
/// </summary>
public sealed class ExcelReportRenderer : IReportRenderer
{
    public ReportFormat Format => ReportFormat.Excel;
    public string FileExtension => ".xlsx";
    public string MimeType => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>
    /// The work is synchronous; the finished bytes are wrapped in an already-completed task. Any
    /// exception raised while building or saving is turned into a failed Result, so callers receive
    /// no exception.
    /// </summary>
    public Task<Result<byte[]>> RenderAsync(ReportContent content, CancellationToken ct = default)
    {
        try
        {
            // The workbook is disposed only when the try block ends, which is after SaveAs and
            // ToArray have captured the bytes.
            using var workbook = new XLWorkbook();

            // ── Summary sheet ──
            var summaryWs = workbook.Worksheets.Add("Summary");
            summaryWs.Cell(1, 1).Value = content.Title;
            summaryWs.Cell(1, 1).Style.Font.Bold = true;
            summaryWs.Cell(1, 1).Style.Font.FontSize = 14;

            // The UTC label is fixed text. PeriodStart and PeriodEnd are printed as they are, with
            // no conversion.
            summaryWs.Cell(2, 1).Value = $"Period: {content.PeriodStart:yyyy-MM-dd HH:mm} to {content.PeriodEnd:yyyy-MM-dd HH:mm} UTC";
            summaryWs.Cell(3, 1).Value = $"Generated: {content.GeneratedAt:yyyy-MM-dd HH:mm:ss} UTC";

            // Render summary/metric sections on the summary sheet
            int row = 5;
            // Row 5 is also where the first metric section would start; with no sections the loop
            // below writes nothing, so the two cannot collide.
            if (content.Sections.Count == 0)
            {
                summaryWs.Cell(5, 1).Value = "No data available for the selected period.";
            }

            foreach (var section in content.Sections)
            {
                // This pass handles only summary-metric sections. The switch further down has no
                // case for them, so each of the four section types lands in exactly one place, and
                // any other section type appears nowhere.
                if (section is SummaryMetricSection sms)
                {
                    summaryWs.Cell(row, 1).Value = sms.Title;
                    summaryWs.Cell(row, 1).Style.Font.Bold = true;
                    row++;
                    foreach (var (key, value) in sms.Metrics)
                    {
                        summaryWs.Cell(row, 1).Value = key;
                        summaryWs.Cell(row, 2).Value = value;
                        row++;
                    }
                    // This leaves a blank spacer row. For example, a section with two metrics
                    // starting at row 5 puts its title on row 5, metrics on rows 6–7, leaves row 8
                    // empty, and the next section starts at row 9.
                    row++;
                }
            }

            // Column widths are fitted only after every value is written, so the widths reflect
            // the final contents.
            summaryWs.Columns().AdjustToContents();

            // ── Table, time series and top-N sections → individual sheets ──
            int sheetIndex = 0;
            foreach (var section in content.Sections)
            {
                switch (section)
                {
                    case TableSection table:
                        RenderTableSheet(workbook, table, ref sheetIndex);
                        break;

                    case TimeSeriesSection ts:
                        RenderTimeSeriesSheet(workbook, ts, ref sheetIndex);
                        break;

                    case TopNSection topN:
                        RenderTopNSheet(workbook, topN, ref sheetIndex);
                        break;
                }
            }

            using var stream = new MemoryStream();
            // SaveAs writes the complete package into memory; ToArray then copies it out before
            // the stream is disposed.
            workbook.SaveAs(stream);
            return Task.FromResult(Result<byte[]>.Success(stream.ToArray()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(Result<byte[]>.Failure($"Excel generation failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// The header row is row 1, in bold on a light-gray fill; data starts at row 2, so data row r
    /// goes to sheet row r + 2.
    /// </summary>
    private static void RenderTableSheet(XLWorkbook workbook, TableSection table, ref int sheetIndex)
    {
        sheetIndex++;
        var sheetName = SanitizeSheetName(table.Title, sheetIndex);
        var ws = workbook.Worksheets.Add(sheetName);

        // Headers
        for (int col = 0; col < table.Headers.Count; col++)
        {
            ws.Cell(1, col + 1).Value = table.Headers[col];
            ws.Cell(1, col + 1).Style.Font.Bold = true;
            ws.Cell(1, col + 1).Style.Fill.BackgroundColor = XLColor.LightGray;
        }

        // Data rows
        for (int r = 0; r < table.Rows.Count; r++)
        {
            var rowData = table.Rows[r];
            // Each row writes as many cells as it holds, so a row longer or shorter than Headers
            // is written as it is.
            for (int col = 0; col < rowData.Count; col++)
            {
                // A null cell becomes an empty string, so the cell still gets a value.
                ws.Cell(r + 2, col + 1).Value = rowData[col] ?? "";
            }
        }

        // Freeze header row
        ws.SheetView.FreezeRows(1);

        // Auto-filter
        if (table.Headers.Count > 0 && table.Rows.Count > 0)
        {
            // The filter covers the header plus every data row, with its width taken from the
            // header count. For example, 3 headers and 10 rows give A1:C11. It is skipped if
            // either count is zero.
            ws.Range(1, 1, table.Rows.Count + 1, table.Headers.Count).SetAutoFilter();
        }

        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Builds a two-column sheet: a Timestamp column and a column headed by the metric name.
    /// </summary>
    private static void RenderTimeSeriesSheet(XLWorkbook workbook, TimeSeriesSection ts, ref int sheetIndex)
    {
        sheetIndex++;
        var sheetName = SanitizeSheetName(ts.Title, sheetIndex);
        var ws = workbook.Worksheets.Add(sheetName);

        // Headers
        ws.Cell(1, 1).Value = "Timestamp";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.LightGray;

        ws.Cell(1, 2).Value = ts.Metric;
        ws.Cell(1, 2).Style.Font.Bold = true;
        ws.Cell(1, 2).Style.Fill.BackgroundColor = XLColor.LightGray;

        // Data points
        for (int i = 0; i < ts.DataPoints.Count; i++)
        {
            var dp = ts.DataPoints[i];
            // Buckets are stored as formatted text, not as Excel dates, so the column sorts and
            // filters as text.
            ws.Cell(i + 2, 1).Value = dp.Bucket.ToString("yyyy-MM-dd HH:mm");
            ws.Cell(i + 2, 2).Value = dp.Value;
            // Values stay numeric and show one decimal with thousands separators; for example,
            // 1234.56 displays as 1,234.6.
            ws.Cell(i + 2, 2).Style.NumberFormat.Format = "#,##0.0";
        }

        // Freeze header row
        ws.SheetView.FreezeRows(1);

        // Auto-filter
        if (ts.DataPoints.Count > 0)
        {
            ws.Range(1, 1, ts.DataPoints.Count + 1, 2).SetAutoFilter();
        }

        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Uses fixed Rank, Interface and Value columns, whatever the section's title.
    /// </summary>
    private static void RenderTopNSheet(XLWorkbook workbook, TopNSection topN, ref int sheetIndex)
    {
        sheetIndex++;
        var sheetName = SanitizeSheetName(topN.Title, sheetIndex);
        var ws = workbook.Worksheets.Add(sheetName);

        // Headers
        var headers = new[] { "Rank", "Interface", "Value" };
        for (int col = 0; col < headers.Length; col++)
        {
            ws.Cell(1, col + 1).Value = headers[col];
            ws.Cell(1, col + 1).Style.Font.Bold = true;
            ws.Cell(1, col + 1).Style.Fill.BackgroundColor = XLColor.LightGray;
        }

        // Data rows
        for (int i = 0; i < topN.Items.Count; i++)
        {
            var item = topN.Items[i];
            ws.Cell(i + 2, 1).Value = item.Rank;
            // If the item has no name, its InterfaceId is shown instead.
            ws.Cell(i + 2, 2).Value = item.InterfaceName ?? item.InterfaceId.ToString();
            ws.Cell(i + 2, 3).Value = item.Value;
            // Values are shown with no decimals; for example, 1234.6 displays as 1,235.
            ws.Cell(i + 2, 3).Style.NumberFormat.Format = "#,##0";
        }

        ws.SheetView.FreezeRows(1);

        if (topN.Items.Count > 0)
        {
            ws.Range(1, 1, topN.Items.Count + 1, 3).SetAutoFilter();
        }

        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Sanitize sheet name — Excel limits to 31 chars and disallows some chars.
    /// </summary>
    private static string SanitizeSheetName(string name, int index)
    {
        // Remove invalid chars: : \ / ? * [ ]
        var sanitized = name
            .Replace(":", "")
            .Replace("\\", "")
            .Replace("/", "")
            .Replace("?", "")
            .Replace("*", "")
            .Replace("[", "")
            .Replace("]", "");

        // Truncate so that name plus index suffix stays within 31
        var suffix = $" ({index})";
        // For index 1 the suffix " (1)" is 4 characters long, leaving 27 for the title; for index
        // 12 it is 5, leaving 26. A 40-character title at index 1 is therefore cut to 27
        // characters, giving 31 in total.
        var maxLength = 31 - suffix.Length;
        if (sanitized.Length > maxLength)
            sanitized = sanitized[..maxLength];

        // The suffix is always appended, even to short names, so no table sheet can be named plain
        // "Summary".
        return sanitized + suffix;
    }
}
