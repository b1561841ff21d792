/*
 * Declares a builder producing ReportContent from compliance events bounded by a period.
 */
using Belrorex.Core;
using Belrorex.Loft.Analytics;
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Loft.Compliance;

public interface IReadmissionRateReport
{
    ReportContent Generate(IReadOnlyList<ComplianceEvent> events, DateTimeOffset periodStart, DateTimeOffset periodEnd);
}
