using Belrorex.Core;

namespace Belrorex.Loft.Analytics.Reports;

/// <summary>
/// Renders a <see cref="ReportContent"/> in a specific output format. Every loft
/// report template emits the same format-independent content model; each
/// renderer is an output-format concern and never shapes the domain itself.
/// </summary>
public interface IReportRenderer
{
    ReportFormat Format { get; }
    /// <summary>
    /// Extension and MIME type must agree with Format, because downloads and email attachments are
    /// labelled from them.
    /// </summary>
    string FileExtension { get; }
    string MimeType { get; }

    Task<Result<byte[]>> RenderAsync(ReportContent content, CancellationToken ct = default);
}
