namespace Belrorex.Loft.Commissioning.Health;

/// <summary>What running one commission's health assertions produced.</summary>
public sealed record CommissionHealthRunResult(
    string CommissionId,
    bool Ran,
    LoftScheduleDecision ScheduleDecision,
    IReadOnlyList<HealthObservation> Observations,
    IReadOnlyList<CommissionHealthAlert> Alerts,
    IReadOnlyList<LoftCoverageLimit> Limits,
    LoftCommission NextCheckStateAfterRun);

/// <summary>
/// The resource a validator assertion is about, parsed best-effort from its id:
/// <c>Patient-validationtests-status-active-systemconsistency-…</c> is about <c>Patient</c>.
/// </summary>
internal sealed record AssertionTarget(string ResourceType, string SearchParameter)
{
    /// <summary>
    /// Read the first capitalised segment as the resource type, and the segment after it as a
    /// search parameter when it contains no dot.
    /// </summary>
    internal static AssertionTarget? Parse(string? assertionId)
    {
        if (string.IsNullOrWhiteSpace(assertionId))
        {
            return null;
        }

        // Empty entries are dropped, so doubled or trailing dashes never produce blank segments,
        // and "Patient--status" still pairs Patient with status.
        var segments = assertionId.Split('-', StringSplitOptions.RemoveEmptyEntries);
        // Only the first capitalised segment counts. Any later ones are ignored.
        for (var index = 0; index < segments.Length; index++)
        {
            var segment = segments[index];
            if (!IsResourceToken(segment))
            {
                continue;
            }

            var next = index + 1 < segments.Length ? segments[index + 1] : null;
            // The next segment becomes the parameter whatever its case, so
            // "Patient-validationtests-status-…" yields Patient with validationtests. A dotted or
            // absent next segment leaves the parameter null.
            var searchParameter = next is not null && !next.Contains('.') ? next : null;
            return new AssertionTarget(segment, searchParameter!);
        }

        // Reached when no segment is capitalised, undotted and at least two characters long.
        return null;
    }

    // An upper-cased token with no dot is a resource type (Patient, MedicationDispense,
    // CarePlan). Dotted tokens are canonical URLs, and lower-cased ones are search parameters
    // or operations (base64binary, lessThan).
    private static bool IsResourceToken(string segment)
        => segment.Length > 1 && char.IsUpper(segment[0]) && !segment.Contains('.');
}
