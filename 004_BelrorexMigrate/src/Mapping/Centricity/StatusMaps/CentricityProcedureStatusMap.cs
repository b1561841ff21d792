using System;
using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping.Centricity.StatusMaps;

internal static class CentricityProcedureStatusMap
{
    /// <summary>
    /// Maps surgery status codes to FHIR Procedure.status. CPRS change flags ≥ 10
    /// mark the procedure as entered in error.
    /// </summary>
    public static EventStatus Map(string? status, int? change)
    {
        // A null change compares false here, so status codes decide; any marker of 10 or above
        // overrides them.
        if (change >= 10)
        {
            return EventStatus.EnteredInError;
        }

        return status?.Trim().ToUpperInvariant() switch
        {
            "C" => EventStatus.Completed,
            "H" => EventStatus.OnHold,
            _ => EventStatus.Unknown
        };
    }
}
