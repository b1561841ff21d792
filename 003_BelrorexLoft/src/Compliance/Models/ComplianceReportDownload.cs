/*
 * Holds a report's raw bytes with its format, content type and file name, all required when
 * created.
 */
namespace Belrorex.Loft.Compliance.Models;

public record ComplianceReportDownload
{
    public required string ReportId { get; init; }
    public required string Format { get; init; }
    public required string ContentType { get; init; }
    public required byte[] Data { get; init; }
    public required string FileName { get; init; }
}
