namespace Belrorex.Flock.Generation;

/// <summary>A generated population and what it was made from.</summary>
/// <param name="Seed">The seed the run used.</param>
/// <param name="AsOf">The day ages and visit dates are counted back from.</param>
public sealed record SyntheticPopulation(int Seed, DateOnly AsOf, IReadOnlyList<SyntheticPatient> Patients)
{
    public IEnumerable<SyntheticEncounter> Encounters => Patients.SelectMany(p => p.Encounters);

    public IEnumerable<SyntheticDiagnosis> Diagnoses => Encounters.SelectMany(e => e.Diagnoses);

    public IEnumerable<SyntheticLabResult> LabResults => Encounters.SelectMany(e => e.LabResults);
}
