using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping.Centricity.StatusMaps;

/// <summary>
/// Pure lookup with no state, so the same change value always yields the same status; null falls
/// through to the default arm like any unlisted code.
/// </summary>
internal static class CentricityEncounterStatusMap
{
    /// <summary>
    /// Maps CPRS visit.change values to FHIR Encounter.status.
    /// Change 2 means the visit is finished and change 10 means it was entered in error.
    /// Any other or missing value is treated as IN-PROGRESS.
    /// </summary>
    public static Encounter.EncounterStatus Map(int? change) => change switch
    {
        2 => Encounter.EncounterStatus.Finished,
        10 => Encounter.EncounterStatus.EnteredInError,
        _ => Encounter.EncounterStatus.InProgress
    };
}
