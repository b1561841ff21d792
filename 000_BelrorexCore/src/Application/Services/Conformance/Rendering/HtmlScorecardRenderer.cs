using System.Net;
using System.Text;
using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;

namespace Belrorex.Core.Application.Services.Conformance.Rendering;

/// <summary>
/// Renders an endpoint walk as a self-contained HTML scorecard. The score is the share of passed
/// units, where each probed resource is one unit and each endpoint-level error one failed unit;
/// the grade is A from 90, B from 80, C from 70, D from 60, else F (none without coverage).
/// </summary>
public static class HtmlScorecardRenderer
{
    /// <summary>The scorecard page for <paramref name="report"/>, stamped with the IGs it was checked against.</summary>
    public static string RenderEndpoint(EndpointConformanceReport report, IReadOnlyList<IgVersionStamp> stamps)
    {
        var endpointErrors = report.Findings.Count(f => f.Severity == ConformanceFindingSeverity.Error);
        var units = report.Reports.Count + endpointErrors;
        var passed = report.Reports.Count(r => r.Passed);
        var score = units == 0 ? 0 : (int)Math.Floor(100.0 * passed / units);
        var grade = report.HasNoCoverage ? "N/A" : GradeFor(score);

        var html = new StringBuilder();
        html.AppendLine("<!DOCTYPE html>");
        html.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\"><title>Conformance scorecard</title>");
        html.AppendLine("<style>body{font-family:sans-serif;margin:2em}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:4px 8px;text-align:left}.pass{color:#2e7d32}.fail{color:#c62828}</style>");
        html.AppendLine("</head><body>");
        html.AppendLine($"<h1>Conformance scorecard: {E(report.Endpoint)}</h1>");
        html.AppendLine($"<p>Checked against: {(stamps.Count == 0 ? E(report.Ig ?? "no installed IG") : string.Join(", ", stamps.Select(s => E(s.Label))))}</p>");
        html.AppendLine($"<p class=\"grade\">Grade {grade} ({score}%, {passed} of {units} passed)</p>");
        html.AppendLine($"<p>Verdict: <span class=\"{(report.Passed ? "pass" : "fail")}\">{(report.HasNoCoverage ? "no coverage" : report.Passed ? "pass" : "fail")}</span></p>");

        if (report.Findings.Count > 0)
        {
            html.AppendLine("<h2>Endpoint findings</h2><ul>");
            foreach (var finding in report.Findings)
            {
                html.AppendLine($"<li>{finding.Severity}: {E(finding.Code)}: {E(finding.Message)}</li>");
            }

            html.AppendLine("</ul>");
        }

        html.AppendLine("<h2>Resources</h2><table><tr><th>Type</th><th>Id</th><th>Profile</th><th>Errors</th><th>Warnings</th><th>Result</th></tr>");
        foreach (var r in report.Reports)
        {
            html.AppendLine($"<tr><td>{E(r.ResourceType)}</td><td>{E(r.ResourceId ?? "")}</td><td>{E(r.ProfileResolved ?? r.ProfileRequested ?? "")}</td><td>{r.ErrorCount}</td><td>{r.WarningCount}</td><td class=\"{(r.Passed ? "pass" : "fail")}\">{(r.Passed ? "pass" : "fail")}</td></tr>");
        }

        html.AppendLine("</table>");

        if (report.SkippedResourceTypes.Count > 0)
        {
            html.AppendLine($"<p>Skipped: {E(string.Join(", ", report.SkippedResourceTypes))}</p>");
        }

        html.AppendLine("</body></html>");
        return html.ToString();
    }

    private static string GradeFor(int score) => score switch
    {
        >= 90 => "A",
        >= 80 => "B",
        >= 70 => "C",
        >= 60 => "D",
        _ => "F",
    };

    private static string E(string value) => WebUtility.HtmlEncode(value);
}
