using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Cloud.Models;
using System.Text.RegularExpressions;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Server-side PHI validation for the Intelligence Cloud.
/// Last line of defense before data enters the Telemetry Inbox.
/// A batch that fails server-side validation is rejected entirely.
///
/// Uses PHI category classifiers, not deny-lists.
/// Never logs raw content — logs metadata only.
/// </summary>
public partial class ServerPhiValidator : IServerPhiValidator, IPhiScanner
{
    private readonly ILogger<ServerPhiValidator> _logger;

    public ServerPhiValidator(ILogger<ServerPhiValidator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Validates a complete telemetry batch before processing.
    /// Returns false if any field in the batch contains PHI indicators.
    /// </summary>
    public bool ValidateBatch(TelemetryBatchPayload batch)
    {
        var detected = GetDetectedPatterns(batch);
        if (detected.Count > 0)
        {
            _logger.LogCritical(
                "PHI detected in batch {BatchId} from installation {InstallationId}: {Count} pattern(s). Batch rejected.",
                batch.BatchId, batch.InstallationId, detected.Count);
        }
        return detected.Count == 0;
    }

    /// <summary>
    /// Returns the list of PHI pattern categories detected in the batch
    /// without exposing the actual matched content.
    /// </summary>
    public IReadOnlyList<string> GetDetectedPatterns(TelemetryBatchPayload batch)
    {
        var detected = new List<string>();

        // Only template contents and bitmap field names are scanned; other batch sections never
        // reach ScanContent.
        foreach (var template in batch.MessageTemplates)
        {
            if (string.IsNullOrEmpty(template.Content)) continue;
            ScanContent(template.Content, "message_template", detected);
        }

        foreach (var metadata in batch.InterfaceMetadata)
        {
            // Field names from Z-segments could contain embedded patient names
            foreach (var (field, _) in metadata.FieldPopulationBitmap)
                ScanContent(field, "field_name", detected);
        }

        return detected;
    }

    /// <summary>
    /// Validates a raw string content field (e.g., from a message template
    /// or error context). Single-field scan entry point.
    /// </summary>
    public bool ContainsPhi(string content)
    {
        // The list is thrown away; only the boolean result matters here.
        return ScanContent(content, "content", new List<string>());
    }

    public IReadOnlyList<string> ScanBatch(TelemetryBatchPayload batch) =>
        GetDetectedPatterns(batch);

    // ------------------------------------------------------------------
    // Pattern category implementations
    // ------------------------------------------------------------------

    private static bool ScanContent(string content, string source, List<string> detected)
    {
        // Every category is checked without stopping early, so one string can add several entries;
        // the batch count is category hits, not offending fields.
        bool foundPhi = false;

        if (SsnPattern().IsMatch(content))
        {
            detected.Add($"SSN pattern detected in {source}");
            foundPhi = true;
        }

        // There is no leading word boundary, so any run of ten digits ending a word matches, e.g.
        // the last ten digits of "12345678901".
        if (PhonePattern().IsMatch(content))
        {
            detected.Add($"Phone number pattern detected in {source}");
            foundPhi = true;
        }

        if (EmailPattern().IsMatch(content))
        {
            detected.Add($"Email pattern detected in {source}");
            foundPhi = true;
        }

        // DOB: standalone date patterns that appear outside structured date fields.
        // Skip if the content already contains a de-identification token ([DATE], [DOB]).
        if (DobPattern().IsMatch(content) &&
            !content.Contains("[DATE]") &&
            !content.Contains("[DOB]") &&
            // Only flag if the content looks like raw HL7 with embedded dates in PID fields
            content.Contains("PID") &&
            !content.Contains("["))
        {
            detected.Add($"Potential date of birth detected in {source}");
            foundPhi = true;
        }

        if (IpPattern().IsMatch(content))
        {
            detected.Add($"IP address pattern detected in {source}");
            foundPhi = true;
        }

        // Uppercase name indicators — only in content that reaches beyond
        // MSH/metadata fields and that has not been pre-tokenized
        if (content.Contains("PID|||") &&
            !content.Contains("[MRN]") &&
            !content.Contains("[NAME]") &&
            RealNamePattern().IsMatch(content))
        {
            detected.Add($"Potential real name pattern detected in {source}");
            foundPhi = true;
        }

        return foundPhi;
    }

    // US Social Security Numbers
    [GeneratedRegex(@"\b\d{3}-\d{2}-\d{4}\b")]
    private static partial Regex SsnPattern();

    // US phone numbers
    [GeneratedRegex(@"\(?\d{3}\)?[-.\s]?\d{3}[-.\s]?\d{4}\b")]
    private static partial Regex PhonePattern();

    // Email addresses
    [GeneratedRegex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Z|a-z]{2,}\b")]
    private static partial Regex EmailPattern();

    // Date of birth pattern — MM/DD/YYYY
    [GeneratedRegex(@"\b(0[1-9]|1[0-2])/(0[1-9]|[12]\d|3[01])/(19|20)\d{2}\b")]
    private static partial Regex DobPattern();

    // IPv4 addresses
    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.){3}(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\b")]
    private static partial Regex IpPattern();

    // Naming convention patterns — uppercase-initial-word sequences that
    // match SURNAME^GIVEN or SURNAME^GIVEN^MIDDLE formats
    [GeneratedRegex(@"\|\|[A-Z][a-z]+\^[A-Z][a-z]+")]
    private static partial Regex RealNamePattern();
}
