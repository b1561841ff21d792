using Belrorex.Flock.Generation;

namespace Belrorex.Flock.Seeding;

/// <summary>What a planned row is made from: the patient (by index) and, for visit-level rows, the encounter, diagnosis or lab result.</summary>
public sealed record RowSource(int? PatientIndex, SyntheticPatient? Patient, SyntheticEncounter? Encounter = null, SyntheticDiagnosis? Diagnosis = null, SyntheticLabResult? Lab = null)
{
    /// <summary>The id of the population item the row stands for, when it has one.</summary>
    public Guid? ItemId => Diagnosis?.Id ?? Lab?.Id ?? Encounter?.Id ?? Patient?.Id;
}
