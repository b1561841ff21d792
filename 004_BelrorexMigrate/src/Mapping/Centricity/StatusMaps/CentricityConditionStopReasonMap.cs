using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping.Centricity.StatusMaps;

/// <summary>
/// Maps a Centricity <c>STOPREASON</c> letter to a condition clinical status,
/// verification status or note.
/// </summary>
internal static class CentricityConditionStopReasonMap
{
    private const string ClinicalSystem = "http://terminology.hl7.org/CodeSystem/condition-clinical";
    private const string VerificationSystem = "http://terminology.hl7.org/CodeSystem/condition-ver-status";

    /// <summary>
    /// A null or empty letter, and any letter not listed here, stays
    /// <c>active</c>.
    /// </summary>
    public static ConditionMapping Map(string? stopReason)
    {
        if (string.IsNullOrWhiteSpace(stopReason))
        {
            return new ConditionMapping(false, BuildClinical("active"), null, null);
        }

        // Matching trims and ignores case, so " s " maps the same as "S".
        var normalized = stopReason.Trim().ToUpperInvariant();

        switch (normalized)
        {
            // Entered-in-error sets only the verification status, so the clinical status stays
            // null.
            case "E":
                return new ConditionMapping(false, null, BuildVerification("entered-in-error"), null);

            case "R":
                // Flagged, with no clinical or verification status.
                return new ConditionMapping(true, null, null, null);

            case "S":
                return new ConditionMapping(false, BuildClinical("resolved"), null, null);

            case "O":
                return new ConditionMapping(false, null, BuildVerification("refuted"), null);

            case "I":
                return new ConditionMapping(false, BuildClinical("inactive"), null, null);

            // Remaining known letters stay active and keep the letter as a note.
            case "C":
            case "F":
            case "G":
            case "N":
            case "P":
            case "T":
                return new ConditionMapping(false, BuildClinical("active"), null,
                    $"Centricity STOPREASON={normalized}");

            // An unknown letter stays active like a blank one but, unlike the listed letters, gets
            // no note.
            default:
                return new ConditionMapping(false, BuildClinical("active"), null, null);
        }
    }

    private static CodeableConcept BuildClinical(string code) => new(ClinicalSystem, code);

    private static CodeableConcept BuildVerification(string code) => new(VerificationSystem, code);
}
