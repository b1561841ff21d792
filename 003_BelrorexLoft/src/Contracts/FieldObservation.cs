namespace Belrorex.Loft.Contracts;

/// <summary>
/// Observation of a single field at an HL7v2 path across one parsed
/// message. <see cref="Path"/> is in "MSH.9", "PID.7", "PID.11.4" form
/// (segment.field[.component]). <paramref name="Populated"/> is true
/// when the field is non-empty; <paramref name="Value"/> is the raw
/// field text (used for sampling).
/// </summary>
public readonly record struct FieldObservation(string Path, bool Populated, string? Value);
