
namespace Belrorex.Loft.Intelligence;

/// <summary>
/// A deviation classified against expected canonical structure.
///
/// Classification enriches a raw SignalProcessor deviation with
/// a structural pattern description. The pattern is derived from
/// the expected format or positional rule — never inferred from
/// content value or keyword matching.
///
/// Classification is the structural layer that enables accumulation.
/// Without structural classification, every deviation is unique.
/// With structural classification, deviations with the same
/// structural cause can be recognised as recurring.
/// </summary>
public record ClassifiedDeviation
{
    /// <summary>Interface this deviation belongs to.</summary>
    public required string InterfaceId { get; init; }

    /// <summary>Category of deviation.</summary>
    public required DeviationType Type { get; init; }

    /// <summary>
    /// Field path where the deviation was detected.
    /// Examples: "patient.mrn-format", "MSH.9", "XML.root".
    /// </summary>
    public required string FieldPath { get; init; }

    /// <summary>Severity of the deviation.</summary>
    public required DeviationSeverity Severity { get; init; }

    /// <summary>Human-readable description.</summary>
    public required string Description { get; init; }

    /// <summary>
    /// Expected structural pattern from canonical definition.
    /// Derived from field format/rule — not from content.
    /// </summary>
    public string? ExpectedPattern { get; init; }

    /// <summary>
    /// Observed structural pattern from the received message.
    /// Derived from the actual content — also not inferred from keywords.
    /// </summary>
    public string? ObservedPattern { get; init; }

    /// <summary>
    /// Segment name for HL7 ("MSH", "PID") or XML element path for XML.
    /// </summary>
    public string? AffectedSegment { get; init; }
}
