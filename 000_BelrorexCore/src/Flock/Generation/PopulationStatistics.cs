namespace Belrorex.Flock.Generation;

/// <summary>Counts and distributions over a generated population.</summary>
public sealed record PopulationStatistics
{
    public int TotalPatients { get; init; }
    public int TotalDiagnoses { get; init; }
    public int TotalLabResults { get; init; }

    /// <summary>Patients by administrative sex.</summary>
    public required IReadOnlyDictionary<string, int> SexDistribution { get; init; }

    public required IReadOnlyDictionary<string, int> RaceDistribution { get; init; }

    /// <summary>Patients by age group (<c>0-17</c>, <c>18-34</c>, … <c>80+</c>) on the population's day.</summary>
    public required IReadOnlyDictionary<string, int> AgeGroupDistribution { get; init; }

    /// <summary>The ten most frequent diagnosis codes and how often each was recorded.</summary>
    public required IReadOnlyDictionary<string, int> TopDiagnoses { get; init; }

    /// <summary>Counts <paramref name="population"/>.</summary>
    public static PopulationStatistics From(SyntheticPopulation population)
    {
        var groups = DemographicData.Instance.AgeGroups;
        string GroupOf(int age) =>
            groups.FirstOrDefault(g => age >= g.MinAge && age <= g.MaxAge)?.Label ?? groups[^1].Label;

        var diagnoses = population.Diagnoses.ToList();
        return new PopulationStatistics
        {
            TotalPatients = population.Patients.Count,
            TotalDiagnoses = diagnoses.Count,
            TotalLabResults = population.LabResults.Count(),
            SexDistribution = Count(population.Patients.Select(p => p.Sex)),
            RaceDistribution = Count(population.Patients.Select(p => p.Race)),
            AgeGroupDistribution = Count(population.Patients.Select(p => GroupOf(p.AgeOn(population.AsOf)))),
            TopDiagnoses = diagnoses.GroupBy(d => d.Code).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Take(10).ToDictionary(g => g.Key, g => g.Count()),
        };
    }

    private static Dictionary<string, int> Count(IEnumerable<string> values) =>
        values.GroupBy(v => v).OrderBy(g => g.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count());
}
