using System.Globalization;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Flock.Modules.Comms;

namespace Belrorex.Flock.Generation;

/// <summary>
/// Makes a synthetic patient population: demographics weighted like the US Census, contact details
/// that reach no one, one to three encounters each, ICD-10-CM diagnoses that fit the patient's sex
/// and age, and LOINC lab results around their reference ranges. The same seed and day always give
/// the same population.
/// </summary>
public sealed class PopulationGenerator
{
    /// <summary>The edge-case profiles <see cref="PopulationOptions.EdgeCaseProfile"/> accepts.</summary>
    public static readonly IReadOnlyList<string> EdgeCaseProfiles = ["none", "names", "ages", "all"];

    private const double EdgeCaseShare = 0.1;

    private readonly IDiagnosisDataSource _diagnoses;

    public PopulationGenerator(IDiagnosisDataSource diagnoses) => _diagnoses = diagnoses;

    /// <summary>Checks the options a run would fail on: count, edge-case profile and geographic focus.</summary>
    public static Result Check(PopulationOptions options)
    {
        if (options.Count <= 0)
            return Result.Failure(Error.Validation("Count must be greater than zero."));

        var edge = options.EdgeCaseProfile?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(edge) && !EdgeCaseProfiles.Contains(edge))
            return Result.Failure(Error.Validation($"Unknown edge-case profile '{options.EdgeCaseProfile}'. Known: {string.Join(", ", EdgeCaseProfiles)}."));

        var focus = options.GeographicFocus?.Trim();
        if (!string.IsNullOrEmpty(focus) && !DemographicData.Instance.Places.Any(p => string.Equals(p.State, focus, StringComparison.OrdinalIgnoreCase)))
        {
            var states = DemographicData.Instance.Places.Select(p => p.State).Distinct();
            return Result.Failure(Error.Validation($"Unknown geographic focus '{options.GeographicFocus}'. Known states: {string.Join(", ", states)}."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Makes <see cref="PopulationOptions.Count"/> patients with seed <paramref name="seed"/>, ages
    /// and dates counted back from <paramref name="asOf"/>; <paramref name="progress"/> hears the
    /// number made so far.
    /// </summary>
    public async Task<SyntheticPopulation> GenerateAsync(PopulationOptions options, int seed, DateOnly asOf, Action<int>? progress = null, CancellationToken cancellationToken = default)
    {
        var data = DemographicData.Instance;
        var codes = await _diagnoses.GetDiagnosisCodesAsync();
        var random = new Random(seed);
        var edge = options.EdgeCaseProfile?.Trim().ToLowerInvariant();
        var edgeNames = edge is "names" or "all";
        var edgeAges = edge is "ages" or "all";
        var places = string.IsNullOrWhiteSpace(options.GeographicFocus)
            ? data.Places
            : data.Places.Where(p => string.Equals(p.State, options.GeographicFocus.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

        var mrns = new HashSet<string>();
        var patients = new List<SyntheticPatient>(options.Count);
        for (var i = 0; i < options.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sex = random.NextDouble() * 100 < data.FemaleShare ? "F" : "M";
            var first = Pick(random, sex == "F" ? data.FemaleNames : data.MaleNames);
            var last = edgeNames && random.NextDouble() < EdgeCaseShare ? Pick(random, data.EdgeCaseFamilyNames) : Pick(random, data.FamilyNames);

            DateOnly birth;
            if (edgeAges && random.NextDouble() < EdgeCaseShare)
            {
                birth = random.Next(2) == 0
                    ? asOf.AddDays(-random.Next(0, 28))
                    : asOf.AddYears(-random.Next(100, 106)).AddDays(-random.Next(0, 365));
            }
            else
            {
                var group = PickWeighted(random, data.AgeGroups, g => g.Weight);
                birth = asOf.AddYears(-random.Next(group.MinAge, group.MaxAge + 1)).AddDays(-random.Next(0, 365));
            }

            var race = PickWeighted(random, data.Races, r => r.Weight).Value;
            var ethnicity = random.NextDouble() * 100 < data.HispanicShare ? "Hispanic or Latino" : "Not Hispanic or Latino";
            var place = PickWeighted(random, places, p => p.Weight);
            var contact = ContactGenerator.Create(random, first, last, place.City, place.State, place.ZipPrefix, data.Streets);

            string mrn;
            do mrn = "FLK" + random.Next(0, 1_000_000_000).ToString("D9", CultureInfo.InvariantCulture);
            while (!mrns.Add(mrn));

            var patient = new SyntheticPatient
            {
                Id = NextGuid(random),
                Mrn = mrn,
                FirstName = first,
                LastName = last,
                Sex = sex,
                BirthDate = birth,
                Race = race,
                Ethnicity = ethnicity,
                Contact = contact,
                Encounters = [],
            };
            patients.Add(patient with { Encounters = MakeEncounters(random, patient, asOf, codes, data) });
            progress?.Invoke(i + 1);
        }

        return new SyntheticPopulation(seed, asOf, patients);
    }

    private static List<SyntheticEncounter> MakeEncounters(Random random, SyntheticPatient patient, DateOnly asOf, IReadOnlyList<DiagnosisCode> codes, DemographicData data)
    {
        var age = patient.AgeOn(asOf);
        var fitting = codes.Where(c => (c.Sex is null || c.Sex == patient.Sex)
            && (c.MinAge is null || age >= c.MinAge) && (c.MaxAge is null || age <= c.MaxAge)).ToList();
        var daysAlive = asOf.DayNumber - patient.BirthDate.DayNumber;

        var encounters = new List<SyntheticEncounter>();
        var count = random.Next(1, 4);
        for (var e = 0; e < count; e++)
        {
            var day = asOf.AddDays(-random.Next(0, Math.Min(730, daysAlive) + 1));
            var type = PickWeighted(random, data.EncounterTypes, t => t.Weight).Value;
            var start = day.ToDateTime(new TimeOnly(random.Next(7, 20), random.Next(0, 60)));
            var end = type == "inpatient" ? start.AddDays(random.Next(1, 6)) : start.AddMinutes(random.Next(20, 240));

            var diagnoses = new List<SyntheticDiagnosis>();
            for (var d = random.Next(0, 3); d > 0 && fitting.Count > 0; d--)
            {
                var code = Pick(random, fitting);
                diagnoses.Add(new SyntheticDiagnosis(NextGuid(random), code.Code, code.Description, day));
            }

            var labs = new List<SyntheticLabResult>();
            for (var l = random.Next(0, 3); l > 0; l--)
            {
                var test = Pick(random, data.Labs);
                var span = (double)(test.High - test.Low);
                var value = (decimal)((double)test.Low + span * (random.NextDouble() * 1.4 - 0.2));
                value = Math.Max(0m, Math.Round(value, 1));
                var flag = value < test.Low ? "L" : value > test.High ? "H" : "N";
                labs.Add(new SyntheticLabResult(NextGuid(random), test.Loinc, test.Name, value, test.Unit, test.Low, test.High, flag, start.AddMinutes(random.Next(5, 120))));
            }

            encounters.Add(new SyntheticEncounter { Id = NextGuid(random), Type = type, Start = start, End = end, Diagnoses = diagnoses, LabResults = labs });
        }

        return encounters.OrderBy(e => e.Start).ToList();
    }

    private static T Pick<T>(Random random, IReadOnlyList<T> values) => values[random.Next(values.Count)];

    private static T PickWeighted<T>(Random random, IReadOnlyList<T> values, Func<T, double> weight)
    {
        var roll = random.NextDouble() * values.Sum(weight);
        foreach (var value in values)
        {
            roll -= weight(value);
            if (roll < 0)
                return value;
        }

        return values[^1];
    }

    /// <summary>A version-4 GUID from the seeded random source, so the same seed gives the same ids.</summary>
    internal static Guid NextGuid(Random random)
    {
        Span<byte> bytes = stackalloc byte[16];
        random.NextBytes(bytes);
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x40);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }
}
