/*
 * Skip flag, optional FHIR clinical and verification status concepts, and optional note.
 */
namespace Belrorex.Migrate.Mapping.Centricity.StatusMaps;

using Hl7.Fhir.Model;

public sealed record ConditionMapping(
    bool Skip,
    CodeableConcept? ClinicalStatus,
    CodeableConcept? VerificationStatus,
    string? Note);
