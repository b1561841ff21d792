using Belrorex.Flock.Modules.Comms;

namespace Belrorex.Flock.Generation;

/// <summary>A made-up patient with the encounters, diagnoses and lab results of their record.</summary>
public sealed record SyntheticPatient
{
    public required Guid Id { get; init; }

    /// <summary>Medical record number, unique within the population.</summary>
    public required string Mrn { get; init; }

    public required string FirstName { get; init; }

    public required string LastName { get; init; }

    /// <summary>Administrative sex: <c>F</c> or <c>M</c>.</summary>
    public required string Sex { get; init; }

    public required DateOnly BirthDate { get; init; }

    public required string Race { get; init; }

    /// <summary><c>Hispanic or Latino</c> or <c>Not Hispanic or Latino</c>.</summary>
    public required string Ethnicity { get; init; }

    public required ContactDetails Contact { get; init; }

    public required IReadOnlyList<SyntheticEncounter> Encounters { get; init; }

    /// <summary>The age in whole years on <paramref name="day"/>.</summary>
    public int AgeOn(DateOnly day)
    {
        var age = day.Year - BirthDate.Year;
        return day < BirthDate.AddYears(age) ? age - 1 : age;
    }
}
