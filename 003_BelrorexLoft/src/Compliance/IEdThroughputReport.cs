/*
 * Declares a builder that turns compliance events within a period into ReportContent.
 */
using Belrorex.Core;
using Belrorex.Loft.Analytics;
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Loft.Compliance;

public interface IEdThroughputReport
{
    ReportContent Generate(IReadOnlyList<ComplianceEvent> events, DateTimeOffset periodStart, DateTimeOffset periodEnd);
}
