/*
 * Builds compliance reports from a caller-supplied event list and renders them to bytes.
 * BuildReportContent chooses one of three injected report generators by case-insensitive type
 * name, or a titled empty report for unknown names, and always puts a disclaimer section first.
 * GenerateReportAsync builds the content and then passes it to the first registered renderer whose
 * Format matches. Content is built before the renderer lookup, so it is still built when no
 * renderer matches the format.
 */
using Belrorex.Core;
using Belrorex.Loft.Analytics;
using Belrorex.Loft.Analytics.Reports;
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Loft.Compliance;

/// <summary>
/// Report engine that generates compliance reports through the registered renderers.
/// Does not require persistence — accepts events directly for report generation.
/// </summary>
public sealed class ComplianceReportEngine : IComplianceReportEngine
{
    /// <summary>
    /// This text appears verbatim as the only metric of the disclaimer section on every report,
    /// including those of unknown type.
    /// </summary>
    private const string Disclaimer =
        "OPERATIONAL ESTIMATE ONLY. This report is derived from HL7 message traffic analysis " +
        "and is NOT a certified CMS quality measure submission. Results are approximate and " +
        "should not be used for regulatory reporting, reimbursement, or accreditation purposes. " +
        "Consult your quality department for official measure calculations.";

    private readonly IReadOnlyList<IReportRenderer> _renderers;
    private readonly IReadmissionRateReport _readmissionReport;
    private readonly IEdThroughputReport _edThroughputReport;
    private readonly ILabTurnaroundReport _labTurnaroundReport;

    public ComplianceReportEngine(
        IEnumerable<IReportRenderer> renderers,
        IReadmissionRateReport readmissionReport,
        IEdThroughputReport edThroughputReport,
        ILabTurnaroundReport labTurnaroundReport)
    {
        // The injected sequence is materialised once, so each lookup walks the same list rather
        // than re-enumerating the source.
        _renderers = renderers.ToList();
        _readmissionReport = readmissionReport;
        _edThroughputReport = edThroughputReport;
        _labTurnaroundReport = labTurnaroundReport;
    }

    public async Task<Result<byte[]>> GenerateReportAsync(
        string reportType,
        IReadOnlyList<ComplianceEvent> events,
        DateTimeOffset periodStart,
        DateTimeOffset periodEnd,
        ReportFormat format,
        CancellationToken ct = default)
    {
        var content = BuildReportContent(reportType, events, periodStart, periodEnd);

        // When several renderers share a format, the first in registration order is used.
        var renderer = _renderers.FirstOrDefault(r => r.Format == format);
        if (renderer is null)
            return Result<byte[]>.Failure($"No renderer available for format: {format}");

        // The renderer's Result, whether success or failure, is returned unchanged.
        return await renderer.RenderAsync(content, ct);
    }

    public ReportContent BuildReportContent(
        string reportType,
        IReadOnlyList<ComplianceEvent> events,
        DateTimeOffset periodStart,
        DateTimeOffset periodEnd)
    {
        // Both "Readmission" and "READMISSION" match here, and an unknown name yields a report
        // with no sections, which ends up holding only the disclaimer.
        var content = reportType.ToLowerInvariant() switch
        {
            "readmission" => _readmissionReport.Generate(events, periodStart, periodEnd),
            "ed_throughput" => _edThroughputReport.Generate(events, periodStart, periodEnd),
            "lab_turnaround" => _labTurnaroundReport.Generate(events, periodStart, periodEnd),
            _ => new ReportContent
            {
                Title = "Unknown Report Type: " + reportType,
                PeriodStart = periodStart,
                PeriodEnd = periodEnd,
                GeneratedAt = DateTimeOffset.UtcNow,
                Sections = Array.Empty<ReportSection>()
            }
        };

        return InjectDisclaimer(content);
    }

    /// <summary>
    /// Prepends a disclaimer section to the report with clear messaging
    /// that this is an operational estimate, not a certified CMS submission.
    /// </summary>
    private static ReportContent InjectDisclaimer(ReportContent content)
    {
        var disclaimerSection = new SummaryMetricSection
        {
            Title = "Disclaimer",
            Metrics = new List<KeyValuePair<string, string>>
            {
                new("Notice", Disclaimer)
            }
        };

        // The disclaimer comes first, followed by the generator's sections in their original
        // order.
        var sections = new List<ReportSection> { disclaimerSection };
        sections.AddRange(content.Sections);

        // The with expression returns a copy that differs only in Sections, so the generator's
        // content object is left as it was.
        return content with { Sections = sections };
    }
}
