namespace Belrorex.Migrate.Ccda;

/// <summary>A generic coded value from any CCDA vocabulary (ICD-10-CM, SNOMED CT, LOINC, etc.).</summary>
public sealed record CcdaCodedConcept(
    string? Code,
    string? CodeSystemOid,
    string? CodeSystemName,
    string? DisplayName);
