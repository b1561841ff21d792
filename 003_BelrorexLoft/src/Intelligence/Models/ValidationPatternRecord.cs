namespace Belrorex.Loft.Intelligence.Models;

/// <summary>
/// A single validation rule outcome from one pipeline run.
/// Contains no file contents, no patient data, and no vendor-specific identifiers.
/// </summary>
public record ValidationPatternRecord
{
    /// <summary>
    /// Canonical rule class identifier (e.g., "alphanumeric-only", "required-field",
    /// "date-format-hl7"). Neutral class name, not the vendor's rule description.
    /// </summary>
    public required string RuleId { get; init; }

    /// <summary>
    /// Neutral class name for the rule (same as RuleId in most cases;
    /// kept separate for future taxonomy alignment).
    /// </summary>
    public required string RuleName { get; init; }

    /// <summary>True if the rule passed; false if the rule failed.</summary>
    public required bool Passed { get; init; }

    /// <summary>
    /// Machine-readable error code if the rule failed (never a vendor display message).
    /// Null if the rule passed or no code was assigned.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Segment name where the rule applies (e.g., "PID", "OBX", "AL1").
    /// No PHI; segment names are standard format structure.
    /// </summary>
    public string? SegmentLocation { get; init; }

    /// <summary>
    /// Field position within the segment (0-based per format spec).
    /// No field values.
    /// </summary>
    public string? FieldLocation { get; init; }

    /// <summary>
    /// Vendor software ID (e.g., "EPIC", "CERNER"), never heuristic-derived.
    /// Only present if the sender explicitly declared it.
    /// </summary>
    public string? VendorSignature { get; init; }
}
