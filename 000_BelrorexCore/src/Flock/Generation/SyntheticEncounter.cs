namespace Belrorex.Flock.Generation;

/// <summary>One visit of a synthetic patient, with what was found and measured.</summary>
public sealed record SyntheticEncounter
{
    public required Guid Id { get; init; }

    /// <summary><c>ambulatory</c>, <c>emergency</c> or <c>inpatient</c>.</summary>
    public required string Type { get; init; }

    public required DateTime Start { get; init; }

    public required DateTime End { get; init; }

    public required IReadOnlyList<SyntheticDiagnosis> Diagnoses { get; init; }

    public required IReadOnlyList<SyntheticLabResult> LabResults { get; init; }
}
