namespace Belrorex.Loft.Intelligence;

/// <summary>One drift finding: a field path, why it drifted, and what was expected/observed. The unit an observation emits.</summary>
public sealed record FieldDrift
{
    /// <summary>
    /// Required members must be set in the object initializer. Standard and Source may be left out,
    /// falling back to an empty string and "unknown".
    /// </summary>
    public required string FieldPath { get; init; }
    public required FieldDriftKind Kind { get; init; }
    public required string ExpectedPattern { get; init; }
    public required string ObservedPattern { get; init; }
    public required string MessageType { get; init; }
    /// <summary>HL7 v2 or FHIR R4 — which dictionary the path is interpreted against.</summary>
    public string Standard { get; init; } = string.Empty;
    /// <summary>Which corpus/origin supplied the baseline signature.</summary>
    public string Source { get; init; } = "unknown";
}
