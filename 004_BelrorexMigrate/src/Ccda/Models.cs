namespace Belrorex.Migrate.Ccda;
/// <summary>
/// Problem / Health-Concern Act projection. Code is the problem's coded concept.
/// </summary>
public sealed record CcdaProblem
{
    public required CcdaCodedConcept Code { get; init; }
    /// <summary>null when the source has no onset date: omitted rather than invented.</summary>
    public DateTimeOffset? OnsetDate { get; init; }
    /// <summary>Resolution/abatement date; null while the problem is still active.</summary>
    public DateTimeOffset? ResolvedDate { get; init; }
    /// <summary>Whether the problem is active; defaults to true.</summary>
    public bool Active { get; init; } = true;
}

/// <summary>
/// Vital / laboratory observation projection; a single LOINC-coded value.
/// Unit is the UCUM unit string (e.g. "kg/m2" for BMI).
/// </summary>
public sealed record CcdaResult
{
    /// <summary>LOINC code of the observation.</summary>
    public required string LoincCode { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// Holds only a numeric value, so a coded or text result cannot be projected as a CcdaResult.
    /// </summary>
    public required double Value { get; init; }
    /// <summary>
    /// Null when the observation has no unit.
    /// </summary>
    public string? Unit { get; init; }
    public required DateTimeOffset EffectiveTime { get; init; }
}

/// <summary>
/// Medication projection: RxNorm code, display name, start date, active flag and dose.
/// </summary>
public sealed record CcdaMedication
{
    public required string RxNormCode { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// Null when the source has no start date; the record keeps no placeholder date.
    /// </summary>
    public DateTimeOffset? StartDate { get; init; }
    public bool Active { get; init; } = true;
    /// <summary>
    /// Defaults to 1 when the source gives no dose, so an unset dose is read as one unit, not zero.
    /// </summary>
    public double Dose { get; init; } = 1;
}

/// <summary>
/// Encounter projection: the encounter's coded concept and its date.
/// </summary>
public sealed record CcdaEncounter
{
    public required CcdaCodedConcept Code { get; init; }
    public required DateTimeOffset EffectiveTime { get; init; }
}

/// <summary>Inputs that are not data but projection context: document identity and metadata.</summary>
public sealed record CcdaProjectionOptions
{
    /// <summary>Root OID for projected ids.</summary>
    public required string AssigningAuthorityOid { get; init; }
    public required CcdaAuthor Author { get; init; }
    public required CcdaCustodian Custodian { get; init; }
    public required string DocumentId { get; init; }
    /// <summary>
    /// Time of the document itself, separate from the EffectiveTime of each entry.
    /// </summary>
    public required DateTimeOffset EffectiveTime { get; init; }
}
