/*
 * Declares report building over compliance events in a period: BuildReportContent yields
 * structured content, while GenerateReportAsync returns bytes in the requested format inside a
 * Result.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Loft.Analytics;
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Loft.Compliance;

public interface IComplianceReportEngine
{
    Task<Result<byte[]>> GenerateReportAsync(string reportType, IReadOnlyList<ComplianceEvent> events, DateTimeOffset periodStart, DateTimeOffset periodEnd, ReportFormat format, CancellationToken ct = default);

    ReportContent BuildReportContent(string reportType, IReadOnlyList<ComplianceEvent> events, DateTimeOffset periodStart, DateTimeOffset periodEnd);
}
