using Belrorex.Loft.Analytics;
using Belrorex.Loft.Analytics.Reports;
using Belrorex.Loft.Compliance;
using UglyToad.PdfPig;
using Xunit;

namespace Belrorex.Tests.Compliance;

public class ComplianceReportTests
{
    [Fact]
    public async Task ED_throughput_report_measures_stays_from_HL7_traffic_and_renders_as_PDF()
    {
        string[] messages =
        [
            "MSH|^~\\&|EHR|H|L|H|202603021000||ADT^A04|1|P|2.5\rPID|1||P1||DOE^A||19800101\rPV1|1|E",
            "MSH|^~\\&|EHR|H|L|H|202603021200||ADT^A03|2|P|2.5\rPID|1||P1\rPV1|1|E",
            "MSH|^~\\&|EHR|H|L|H|202603030800||ADT^A04|3|P|2.5\rPID|1||P2||DOE^B||19500101\rPV1|1|E",
            "MSH|^~\\&|EHR|H|L|H|202603031200||ADT^A03|4|P|2.5\rPID|1||P2\rPV1|1|E",
        ];
        var extractor = new ComplianceDataExtractor();
        var events = messages.SelectMany(extractor.Extract).ToList();
        var engine = new ComplianceReportEngine(
            [new HtmlReportRenderer(), new PdfReportRenderer()],
            new ReadmissionRateReport(), new EdThroughputReport(), new LabTurnaroundReport());

        var pdf = await engine.GenerateReportAsync("ed_throughput", events,
            new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 4, 1, 0, 0, 0, TimeSpan.Zero),
            ReportFormat.Pdf);

        using var document = PdfDocument.Open(pdf.Value);
        var text = string.Join(" ", document.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        Assert.Contains("ED Throughput Report", text);
        Assert.Contains("OPERATIONAL ESTIMATE ONLY", text);
        Assert.Contains("Mean Length of Stay: 180 min", text);
        Assert.Contains("90th Percentile Length of Stay: 240 min", text);
    }

    [Fact]
    public void Lab_turnaround_report_counts_only_the_orders_placed_in_its_period()
    {
        string[] messages =
        [
            "MSH|^~\\&|EHR|H|L|H|202602151000||ORM^O01|1|P|2.5\rPID|1||P1\rORC|NW|O1\rOBR|1|O1",
            "MSH|^~\\&|EHR|H|L|H|202603101000||ORM^O01|2|P|2.5\rPID|1||P2\rORC|NW|O2\rOBR|1|O2",
        ];
        var events = messages.SelectMany(new ComplianceDataExtractor().Extract).ToList();

        var content = new LabTurnaroundReport().Generate(events,
            new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 4, 1, 0, 0, 0, TimeSpan.Zero));

        var summary = content.Sections.OfType<SummaryMetricSection>().First();
        Assert.Equal("1", summary.Metrics.Single(m => m.Key == "Total Orders").Value);
    }
}
