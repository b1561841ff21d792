/*
 * Immutable records carry what is read from a CCDA: CcdaPatientData bundles the patient, author,
 * custodian, document identifier and effective time with lists of problems, results, medications
 * and encounters. Required members must be set in the object initializer, or the code does not
 * compile.
 */
namespace Belrorex.Migrate.Ccda;

/// <summary>Patient, document and clinical section data extracted from a CCDA.</summary>
public sealed record CcdaPatientData
{
    public required CcdaPatient          Patient          { get; init; }
    public required CcdaAuthor           Author           { get; init; }
    public required CcdaCustodian        Custodian        { get; init; }
    public required string               DocumentId       { get; init; }
    /// <summary>
    /// DateTimeOffset keeps the document's UTC offset along with the instant.
    /// </summary>
    public required DateTimeOffset       EffectiveTime    { get; init; }
    /// <summary>
    /// The section lists start as empty collections, so callers can loop over them without null
    /// checks when an initializer leaves a section unset.
    /// </summary>
    public           IReadOnlyList<CcdaProblem>    Problems    { get; init; } = [];
    public           IReadOnlyList<CcdaResult>     Results     { get; init; } = [];
    public           IReadOnlyList<CcdaMedication> Medications { get; init; } = [];
    public           IReadOnlyList<CcdaEncounter>  Encounters  { get; init; } = [];
}

/// <summary>Demographics from patientRole/patient in the CCDA.</summary>
public sealed record CcdaPatient
{
    public required string           Mrn                  { get; init; }
    public required string           AssigningAuthorityOid { get; init; }
    /// <summary>
    /// Required only means the list must be assigned; an empty list is still accepted.
    /// </summary>
    public required IReadOnlyList<string> GivenNames      { get; init; }
    public required string           FamilyName           { get; init; }
    public required string           GenderCode           { get; init; }
    /// <summary>
    /// DateOnly holds no time of day, and null means no birth date was set.
    /// </summary>
    public           DateOnly?       BirthDate            { get; init; }
    /// <summary>
    /// Race and ethnicity are optional, and each code and its display text are set independently.
    /// </summary>
    public           string?         RaceCode             { get; init; }
    public           string?         RaceDisplay          { get; init; }
    public           string?         EthnicityCode        { get; init; }
    public           string?         EthnicityDisplay     { get; init; }
}

/// <summary>Author of the CCDA document.</summary>
public sealed record CcdaAuthor
{
    public required string Npi        { get; init; }
    public required string GivenName  { get; init; }
    public required string FamilyName { get; init; }
    /// <summary>
    /// Suffix is the only optional member of the author.
    /// </summary>
    public           string? Suffix   { get; init; }
}

/// <summary>Custodian organization.</summary>
public sealed record CcdaCustodian
{
    public required string OrganizationOid  { get; init; }
    public required string OrganizationName { get; init; }
}
