using System;
using System.Linq;
using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping.Centricity.StatusMaps;

internal static class CentricityMedicationRequestStatusMap
{
    /// <summary>
    /// Derives the status from the stop reason, the CPRS change marker and STOP_DATE.
    /// A stop reason of "E" or a change marker of 10 to 12 means the order was entered in error.
    /// </summary>
    public static MedicationRequest.MedicationrequestStatus Map(
        DateTime? stopDate,
        int? change,
        string? stopReason,
        DateTime? today = null)
    {
        // Only calendar dates are compared, so a stop date later today still counts as stopped;
        // passing today keeps results repeatable.
        var now = (today ?? DateTime.UtcNow).Date;
        // Entered-in-error is checked first and wins even when a future stop date would otherwise
        // make the order active.
        if (string.Equals(stopReason?.Trim(), "E", StringComparison.OrdinalIgnoreCase) ||
            change is >= 10 and <= 12)
        {
            return MedicationRequest.MedicationrequestStatus.EnteredInError;
        }

        // A future stop date with a change marker outside 0 to 2, or a null marker, skips this
        // branch and ends as Unknown.
        if (stopDate.HasValue && stopDate.Value.Date > now && change is >= 0 and <= 2)
        {
            return MedicationRequest.MedicationrequestStatus.Active;
        }

        if (stopDate.HasValue && stopDate.Value.Date <= now)
        {
            return MedicationRequest.MedicationrequestStatus.Stopped;
        }

        // Reached when there is no stop date, or a future stop date with a non-qualifying marker.
        return MedicationRequest.MedicationrequestStatus.Unknown;
    }
}
