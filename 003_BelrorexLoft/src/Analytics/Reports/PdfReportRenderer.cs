using Belrorex.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Belrorex.Loft.Analytics.Reports;

/// <summary>
/// Renders report content as a plain-text A4 PDF with PdfPig, using the built-in Helvetica fonts so
/// no font files are needed. Sections follow in order: summary metrics as "key: value" lines, tables
/// as fixed-width columns, time series as their last 24 points, top-N lists by rank. Text runs onto
/// new pages as needed; characters outside Latin-1 are shown as '?'.
/// </summary>
public sealed class PdfReportRenderer : IReportRenderer
{
    private const double Margin = 50;
    private const double BodySize = 9;
    private const double HeadingSize = 12;
    private const double TitleSize = 16;

    public ReportFormat Format => ReportFormat.Pdf;
    public string FileExtension => ".pdf";
    public string MimeType => "application/pdf";

    /// <summary>
    /// Any exception becomes a failed Result carrying its message. The work is synchronous, so the
    /// token is not observed.
    /// </summary>
    public Task<Result<byte[]>> RenderAsync(ReportContent content, CancellationToken ct = default)
    {
        try
        {
            var writer = new Writer();
            writer.Line(content.Title, TitleSize, bold: true);
            writer.Line($"Period: {content.PeriodStart:yyyy-MM-dd HH:mm} to {content.PeriodEnd:yyyy-MM-dd HH:mm} UTC", BodySize);
            writer.Gap();

            if (content.Sections.Count == 0)
            {
                writer.Line("No data available for the selected period.", BodySize);
            }

            foreach (var section in content.Sections)
            {
                writer.Line(section.Title, HeadingSize, bold: true);
                switch (section)
                {
                    case SummaryMetricSection summary:
                        foreach (var (key, value) in summary.Metrics)
                            writer.Wrapped($"{key}: {value}", BodySize);
                        break;

                    case TableSection table:
                        writer.Columns(table.Headers, bold: true);
                        foreach (var row in table.Rows)
                            writer.Columns(row, bold: false);
                        break;

                    case TimeSeriesSection ts:
                        if (ts.DataPoints.Count == 0)
                        {
                            writer.Line("No data points.", BodySize);
                            break;
                        }
                        writer.Columns(["Time", ts.Metric], bold: true);
                        foreach (var dp in ts.DataPoints.TakeLast(24))
                            writer.Columns([$"{dp.Bucket:yyyy-MM-dd HH:mm}", $"{dp.Value:F1}"], bold: false);
                        break;

                    case TopNSection topN:
                        writer.Columns(["Rank", "Interface", "Value"], bold: true);
                        foreach (var item in topN.Items)
                            writer.Columns([item.Rank.ToString(), item.InterfaceName ?? item.InterfaceId.ToString(), $"{item.Value:F0}"], bold: false);
                        break;
                }
                writer.Gap();
            }

            writer.Line($"Generated at {content.GeneratedAt:yyyy-MM-dd HH:mm:ss} UTC by Belrorex Loft", BodySize);
            return Task.FromResult(Result<byte[]>.Success(writer.Build()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(Result<byte[]>.Failure(Error.Create("PDF_RENDER_FAILED", $"PDF generation failed: {ex.Message}")));
        }
    }

    /// <summary>
    /// Lays text out top to bottom, starting a new page when the bottom margin is reached.
    /// </summary>
    private sealed class Writer
    {
        private readonly PdfDocumentBuilder _builder = new();
        private readonly PdfDocumentBuilder.AddedFont _regular;
        private readonly PdfDocumentBuilder.AddedFont _bold;
        private PdfPageBuilder _page;
        private double _y;

        public Writer()
        {
            _regular = _builder.AddStandard14Font(Standard14Font.Helvetica);
            _bold = _builder.AddStandard14Font(Standard14Font.HelveticaBold);
            _page = NewPage();
        }

        private double Width => _page.PageSize.Width - 2 * Margin;

        public void Line(string text, double size, bool bold = false)
        {
            Advance(size);
            _page.AddText(Clean(text), size, new PdfPoint(Margin, _y), bold ? _bold : _regular);
        }

        /// <summary>
        /// Breaks long text at spaces, using Helvetica's average glyph width of about half the size.
        /// </summary>
        public void Wrapped(string text, double size)
        {
            var maxChars = Math.Max(20, (int)(Width / (size * 0.5)));
            var line = string.Empty;
            foreach (var word in text.Split(' '))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > maxChars)
                {
                    Line(line, size);
                    line = word;
                }
                else
                {
                    line = line.Length == 0 ? word : line + " " + word;
                }
            }
            if (line.Length > 0)
                Line(line, size);
        }

        /// <summary>
        /// Cells share the line width equally and are cut to fit their column.
        /// </summary>
        public void Columns(IReadOnlyList<string> cells, bool bold)
        {
            Advance(BodySize);
            if (cells.Count == 0)
                return;
            var columnWidth = Width / cells.Count;
            var maxChars = Math.Max(4, (int)(columnWidth / (BodySize * 0.5)) - 1);
            for (var i = 0; i < cells.Count; i++)
            {
                var cell = Clean(cells[i] ?? string.Empty);
                if (cell.Length > maxChars)
                    cell = cell[..(maxChars - 1)] + "~";
                _page.AddText(cell, BodySize, new PdfPoint(Margin + i * columnWidth, _y), bold ? _bold : _regular);
            }
        }

        public void Gap() => _y -= BodySize;

        public byte[] Build() => _builder.Build();

        private void Advance(double size)
        {
            _y -= size * 1.4;
            if (_y < Margin)
            {
                _page = NewPage();
                _y -= size * 1.4;
            }
        }

        private PdfPageBuilder NewPage()
        {
            var page = _builder.AddPage(PageSize.A4);
            _y = page.PageSize.Height - Margin;
            return page;
        }

        /// <summary>
        /// The standard fonts cover Latin-1 only; other and control characters become '?'.
        /// </summary>
        private static string Clean(string text) =>
            string.Concat(text.Select(c => c is >= ' ' and <= '~' or >= '\u00a0' and <= '\u00ff' ? c : '?'));
    }
}
