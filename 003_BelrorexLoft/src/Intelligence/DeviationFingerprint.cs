
namespace Belrorex.Loft.Intelligence;

/// <summary>
/// A unique structural fingerprint for a deviation pattern.
///
/// The fingerprint captures what makes a deviation structurally
/// recognisable across occurrences — without capturing the actual
/// values. Two deviations with the same fingerprint are the same
/// deviation pattern regardless of what data triggered them.
///
/// What the fingerprint captures:
///   - WHICH field has the deviation (e.g., "patient.mrn-format")
///   - WHAT KIND of deviation it is (e.g., PatternMismatch)
///   - WHAT THE EXPECTED PATTERN IS (from canonical spec)
///   - IN WHICH INTERFACE and direction
///
/// What the fingerprint does NOT capture:
///   - The actual field values (what broke on this message)
///   - Identifiers (PatientId, message control ID)
///   - Free text (error messages, descriptions)
///
/// This distinction is architectural. Capturing values would make
/// every deviation unique, defeating accumulation. Capturing
/// structure makes recurring patterns recognisable.
/// </summary>
public record DeviationFingerprint
{
    /// <summary>
    /// Deterministic key derived from structural attributes.
    /// </summary>
    public required string FingerprintKey { get; init; }

    /// <summary>Interface this fingerprint belongs to.</summary>
    public required string InterfaceId { get; init; }

    /// <summary>Deviation category.</summary>
    public required DeviationType Type { get; init; }

    /// <summary>Field path from the canonical definition.</summary>
    public required string FieldPath { get; init; }

    /// <summary>Severity level.</summary>
    public required DeviationSeverity Severity { get; init; }

    /// <summary>Human-readable description.</summary>
    public required string Description { get; init; }

    /// <summary>
    /// Expected structural pattern. Structural — not value.
    /// </summary>
    public string? ExpectedPattern { get; init; }

    /// <summary>
    /// Observed structural pattern. Structural — not value.
    /// Used for comparison across occurrences.
    /// </summary>
    public string? ObservedPattern { get; init; }

    /// <summary>
    /// Current lifecycle status.
    /// </summary>
    public required FingerprintStatus Status { get; init; }

    /// <summary>
    /// Number of times this deviation pattern has been observed.
    /// One occurrence = could be a transient issue.
    /// Many occurrences = structural mismatch requiring remediation.
    /// </summary>
    public required int OccurrenceCount { get; init; }

    /// <summary>When this fingerprint was first recorded.</summary>
    public required DateTime FirstSeenAt { get; init; }

    /// <summary>When this fingerprint was most recently observed.</summary>
    public required DateTime LastSeenAt { get; init; }

    /// <summary>When this fingerprint was closed (null if still open).</summary>
    public DateTime? ClosedAt { get; init; }

    /// <summary>
    /// ID of the RemediationRecord associated with this fingerprint.
    /// </summary>
    public string? RemediationId { get; init; }
}
