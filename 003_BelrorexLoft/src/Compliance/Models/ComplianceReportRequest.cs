/*
 * Asks for a report over a period; ReportTypes is an empty list unless set.
 */
using System.Collections.Generic;

namespace Belrorex.Loft.Compliance.Models;

public record ComplianceReportRequest
{
    public required string Period { get; init; }
    public IReadOnlyList<string> ReportTypes { get; init; } = System.Array.Empty<string>();
}
