/*
 * Declares the report service: list summaries, generate from a request, yielding a string in a
 * Result, and download one report by id or the latest, each taking its format as a string.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using Belrorex.Core;
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Loft.Compliance;

public interface IComplianceReportService
{
    Task<IReadOnlyList<ComplianceReportSummaryDto>> ListReportsAsync(CancellationToken ct = default);

    Task<Result<string>> GenerateReportAsync(ComplianceReportRequest request, CancellationToken ct = default);

    Task<Result<ComplianceReportDownload>> GetReportAsync(string reportId, string format, CancellationToken ct = default);

    Task<Result<ComplianceReportDownload>> GetLatestReportAsync(string format, CancellationToken ct = default);
}
