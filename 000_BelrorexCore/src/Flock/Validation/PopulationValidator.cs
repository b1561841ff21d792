using System.Text.RegularExpressions;
using Belrorex.Flock.Generation;
using Belrorex.Flock.Modules.Comms;

namespace Belrorex.Flock.Validation;

/// <summary>
/// Checks a generated population against the rules real records keep: a birth date in the past and
/// an age of at most 120, visits between birth and the population's day, well-formed ICD-10-CM and
/// LOINC codes, lab values that are not negative and flagged against their range, unique MRNs and
/// e-mail addresses at the synthetic domain.
/// </summary>
public static partial class PopulationValidator
{
    /// <summary>Every rule <paramref name="population"/> breaks, patient by patient.</summary>
    public static IReadOnlyList<PopulationIssue> Validate(SyntheticPopulation population)
    {
        var issues = new List<PopulationIssue>();
        var seen = new HashSet<string>();
        foreach (var patient in population.Patients)
        {
            void Add(string rule, string message) => issues.Add(new PopulationIssue(patient.Mrn, rule, message));

            if (!seen.Add(patient.Mrn))
                Add("unique-mrn", $"MRN {patient.Mrn} is used more than once.");
            if (patient.BirthDate > population.AsOf)
                Add("birth-date", $"Birth date {patient.BirthDate:yyyy-MM-dd} is after {population.AsOf:yyyy-MM-dd}.");
            if (patient.AgeOn(population.AsOf) > 120)
                Add("age", $"Age {patient.AgeOn(population.AsOf)} is over 120.");
            if (!patient.Contact.Email.EndsWith("@" + ContactGenerator.EmailDomain, StringComparison.Ordinal))
                Add("synthetic-email", $"E-mail {patient.Contact.Email} is not at {ContactGenerator.EmailDomain}.");

            foreach (var encounter in patient.Encounters)
            {
                var day = DateOnly.FromDateTime(encounter.Start);
                if (day < patient.BirthDate || day > population.AsOf)
                    Add("encounter-date", $"Encounter on {day:yyyy-MM-dd} is outside {patient.BirthDate:yyyy-MM-dd}..{population.AsOf:yyyy-MM-dd}.");
                if (encounter.End < encounter.Start)
                    Add("encounter-end", "Encounter ends before it starts.");

                foreach (var diagnosis in encounter.Diagnoses)
                {
                    if (!Icd10Pattern().IsMatch(diagnosis.Code))
                        Add("icd10-code", $"'{diagnosis.Code}' is not an ICD-10-CM code.");
                }

                foreach (var lab in encounter.LabResults)
                {
                    if (!LoincPattern().IsMatch(lab.LoincCode))
                        Add("loinc-code", $"'{lab.LoincCode}' is not a LOINC code.");
                    if (lab.Value < 0)
                        Add("lab-value", $"{lab.LoincCode} value {lab.Value} is negative.");
                    var flag = lab.Value < lab.ReferenceLow ? "L" : lab.Value > lab.ReferenceHigh ? "H" : "N";
                    if (lab.Flag != flag)
                        Add("lab-flag", $"{lab.LoincCode} value {lab.Value} is flagged {lab.Flag}, not {flag}.");
                }
            }
        }

        return issues;
    }

    [GeneratedRegex(@"^[A-Z][0-9][0-9AB](\.[0-9A-TV-Z]{1,4})?$")]
    private static partial Regex Icd10Pattern();

    [GeneratedRegex(@"^[0-9]{1,7}-[0-9]$")]
    private static partial Regex LoincPattern();
}
