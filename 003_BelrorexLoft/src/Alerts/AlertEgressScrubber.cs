using System.Text.RegularExpressions;
using Belrorex.Loft.Intelligence.Cloud;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Scrubs a local <see cref="LoftAlert"/> to the egress-safe subset before it
/// leaves the machine (email, PagerDuty, webhook). Title, counts, and timestamp
/// are always safe; the summary and details are dropped or redacted when they
/// carry values flagged by the PHI scanner; structured details are never
/// egressed; and the source is reduced to a final path segment.
/// </summary>
public sealed class AlertEgressScrubber : IAlertEgressScrubber
{
    private const string RedactedToken = "[redacted]";
    private const string RedactedLine = "[redacted: detail withheld from off-device alert, potential PHI]";

    /// <summary>
    /// This matches single-quoted spans only. A value quoted with double quotes, or with an
    /// unmatched quote, passes through to the PHI scanner unredacted.
    /// </summary>
    private static readonly Regex QuotedValuePattern = new("'[^']*'", RegexOptions.Compiled);

    private readonly IPhiScanner _phiScanner;

    public AlertEgressScrubber(IPhiScanner phiScanner)
    {
        _phiScanner = phiScanner ?? throw new ArgumentNullException(nameof(phiScanner));
    }

    public LoftAlert ScrubForEgress(LoftAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);

        // Deviation and acceptance alerts are replaced by a fixed, data-free summary;
        // their source, details and structured details never leave the device.
        if (alert.AlertKind is "deviation" or "acceptance-rejection" or "acceptance-absent"
            or "acceptance-slow")
        {
            // A new alert is built rather than using "with", so Details, StructuredDetails,
            // MessageType and every other field not listed stay at their defaults and never leave
            // the device.
            return new LoftAlert
            {
                FilePath = "Loft",
                Severity = alert.Severity is "Critical" or "Error" or "Warning" or "Information"
                    ? alert.Severity
                    : "Warning",
                Summary = alert.AlertKind switch
                {
                    "acceptance-rejection" => "Delivery rejection increased. Review evidence in local Loft.",
                    "acceptance-absent" => "Expected acknowledgments are absent. Review evidence in local Loft.",
                    "acceptance-slow" => "Acknowledgment latency increased. Review evidence in local Loft.",
                    _ => "Content-shape drift detected. Review evidence in local Loft.",
                },
                Timestamp = alert.Timestamp,
                ErrorCount = alert.ErrorCount,
                WarningCount = alert.WarningCount,
                AlertKind = alert.AlertKind,
            };
        }

        // This path keeps the other fields unchanged, including MessageType. Only the source, the
        // text and the structured details are altered.
        return alert with
        {
            FilePath = ToSafeSource(alert.FilePath),
            Summary = ScrubText(alert.Summary),
            Details = alert.Details.Select(ScrubText).ToList(),
            StructuredDetails = null,
        };
    }

    /// <summary>
    /// Redacts quoted values from text; if what remains still scans as PHI, drops
    /// the line entirely. Most HL7 validation findings quote the offending value
    /// (a patient name, an MRN), so redacting quoted values first keeps the rest
    /// of the finding — the full detail still lives on this device.
    /// </summary>
    private string ScrubText(string text)
    {
        // Null or empty text is returned as-is, so a null summary stays null.
        if (string.IsNullOrEmpty(text))
            return text;

        var redacted = QuotedValuePattern.Replace(text, $"'{RedactedToken}'");
        // The scan runs on the text after quoted values are replaced. Text is withheld only when
        // PHI remains outside the quotes.
        return _phiScanner.ContainsPhi(redacted) ? RedactedLine : redacted;
    }

    /// <summary>
    /// Final path segment only, so an egressed webhook does not become an oracle
    /// for directory structure: "/var/data/hl7/oru/results.hl7" → "results.hl7".
    /// </summary>
    internal static string ToSafeSource(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return "(unknown)";

        // Trailing separators are trimmed first, so "/a/b/" yields "b" rather than an empty leaf.
        // Both '/' and '\' are treated as separators, whatever the OS.
        var trimmed = filePath.TrimEnd('/', '\\');
        var slash = trimmed.LastIndexOfAny(['/', '\\']);
        var leaf = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        // A path made only of separators, such as "///", trims to empty and is reported as
        // "(unknown)".
        return string.IsNullOrWhiteSpace(leaf) ? "(unknown)" : leaf;
    }
}
