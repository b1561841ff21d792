namespace Belrorex.Loft.Intelligence.Models;

/// <summary>
/// A structural deviation in an inbound flow, represented as a sanitized fingerprint.
/// Contains no file contents, message payloads, or patient data.
/// </summary>
public record DeviationRecord
{
    /// <summary>
    /// Stable hash of the structural deviation pattern (deterministic, for deduplication).
    /// </summary>
    public required string FingerprintHash { get; init; }

    /// <summary>
    /// Neutral deviation type name (e.g., "SchemaMismatch", "EncodingAnomaly",
    /// "MissingRequiredSegment"). Not vendor-specific rule text.
    /// </summary>
    public required string DeviationTypeName { get; init; }

    /// <summary>
    /// List of segment names affected in the deviation (for aggregate pattern analysis).
    /// No specific field values.
    /// </summary>
    public required IReadOnlyList<string> AffectedSegments { get; init; }

    /// <summary>
    /// List of field paths or coordinates affected (segment.field notation, no values).
    /// </summary>
    public required IReadOnlyList<string> AffectedFields { get; init; }

    /// <summary>
    /// Severity level: "error", "warning", or "info" (guidance-only; does not mutate
    /// pipeline execution).
    /// </summary>
    public required string SeverityLevel { get; init; }

    /// <summary>Timestamp when the deviation was detected (UTC).</summary>
    public required DateTimeOffset DetectedAt { get; init; }
}
