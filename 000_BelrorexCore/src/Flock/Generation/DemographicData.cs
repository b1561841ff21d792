using System.Text.Json;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Flock.Generation;

/// <summary>The pools and weights the population generator draws from (<c>Data/flock-demographics.json</c>, embedded).</summary>
internal sealed record DemographicData(
    List<string> FemaleNames,
    List<string> MaleNames,
    List<string> FamilyNames,
    List<string> EdgeCaseFamilyNames,
    List<DemographicData.Weighted> Races,
    double HispanicShare,
    double FemaleShare,
    List<DemographicData.AgeGroup> AgeGroups,
    List<DemographicData.Place> Places,
    List<string> Streets,
    List<DemographicData.Weighted> EncounterTypes,
    List<DemographicData.LabTest> Labs)
{
    private static readonly Lazy<DemographicData> Loaded = new(() =>
    {
        using var stream = ReferenceDataJson.Open("flock-demographics.json");
        return JsonSerializer.Deserialize<DemographicData>(stream, ReferenceDataJson.Options)
            ?? throw new InvalidDataException("The Flock demographics file is empty.");
    });

    /// <summary>The embedded data, read once.</summary>
    public static DemographicData Instance => Loaded.Value;

    public sealed record Weighted(string Value, double Weight);

    public sealed record AgeGroup(string Label, int MinAge, int MaxAge, double Weight);

    public sealed record Place(string State, string City, string ZipPrefix, double Weight);

    public sealed record LabTest(string Loinc, string Name, string Unit, decimal Low, decimal High);
}
