namespace Belrorex.Loft.Intelligence.Models;

/// <summary>
/// Canonical vocabulary of <see cref="TelemetryBatch.FacilityCategory"/> values.
/// Emitted client-side by <see cref="Telemetry.ILoftTelemetryCollector"/> and consumed by
/// the aggregation dimensions (<c>KAnonymityDimension.FacilityCategory</c>,
/// <c>CrossSiteDimension.FacilityCategoryDependency</c>). Values are SCREAMING_SNAKE_CASE
/// strings, intentionally non-enum: the dimension system matches on string keys.
/// </summary>
/// <remarks>
/// A site that has not yet been categorized reports <see cref="Unknown"/>; dimensions must
/// ignore that value rather than treat it as a real cohort bucket.
/// </remarks>
public static class FacilityCategory
{
    /// <summary>University-affiliated academic medical center.</summary>
    public const string AcademicMedicalCenter = "ACADEMIC_MEDICAL_CENTER";

    /// <summary>Non-academic community hospital.</summary>
    public const string CommunityHospital = "COMMUNITY_HOSPITAL";

    /// <summary>Critical access hospital (rural, small bed count).</summary>
    public const string CriticalAccess = "CRITICAL_ACCESS";

    /// <summary>Outpatient/ambulatory-only site.</summary>
    public const string Ambulatory = "AMBULATORY";

    /// <summary>Reference laboratory.</summary>
    public const string ReferenceLab = "REFERENCE_LAB";

    /// <summary>Pharmacy.</summary>
    public const string Pharmacy = "PHARMACY";

    /// <summary>Clearinghouse / HIE intermediary.</summary>
    public const string Clearinghouse = "CLEARINGHOUSE";

    /// <summary>Unknown or not-yet-set category. The default until a site categorizes itself;
    /// dimensions must ignore this value.</summary>
    public const string Unknown = "UNKNOWN";
}
