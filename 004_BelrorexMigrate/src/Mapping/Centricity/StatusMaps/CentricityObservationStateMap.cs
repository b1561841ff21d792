using System;
using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping.Centricity.StatusMaps;

/// <summary>
/// Codes are trimmed and upper-cased, so " f " maps like "F"; null and unlisted codes both become
/// Final.
/// </summary>
internal static class CentricityObservationStateMap
{
    /// <summary>
    /// Maps CPRS result-state codes to FHIR Observation.status.
    /// Missing or unrecognised states are treated as FINAL.
    /// </summary>
    public static ObservationStatus Map(string? state) => state?.Trim().ToUpperInvariant() switch
    {
        "F" => ObservationStatus.Final,
        "U" => ObservationStatus.Final,
        "P" => ObservationStatus.Preliminary,
        "R" => ObservationStatus.Preliminary,
        "C" => ObservationStatus.Corrected,
        "D" => ObservationStatus.Cancelled,
        "I" => ObservationStatus.Registered,
        "S" => ObservationStatus.Amended,
        _ => ObservationStatus.Final
    };
}
