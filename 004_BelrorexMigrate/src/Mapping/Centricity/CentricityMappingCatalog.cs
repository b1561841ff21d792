/*
 * Describes how Centricity source columns map onto FHIR resources, for migration analysis and
 * reporting. The rule table is a single static list shared by every instance and returned
 * unchanged by GetRules. GetLossItems adds a review warning only when the requested resource
 * families include Procedure. The warning exists because Procedure rows may be classified into
 * several FHIR resource types. Neither method reads any instance state, so results depend only on
 * the static table and the argument.
 */
using Belrorex.Migrate.Analysis;

namespace Belrorex.Migrate.Mapping.Centricity;

public sealed class CentricityMappingCatalog : IMigrateMappingCatalog
{
    /// <summary>
    /// Each entry pairs a resource family and its source columns with a target FHIR path, a
    /// transformation label and a rating. Slash-joined column names mean several source columns
    /// feed one target, as with the name parts assembled into Patient.name. Procedure targets are
    /// written as "Resource.*" because the resource type is decided per row from the CPT code. A
    /// change to what a transformer reads should be reflected here so that reports stay accurate.
    /// </summary>
    private static readonly IReadOnlyList<MigrateMappingRule> Rules =
    [
        new MigrateMappingRule("Patient", "PID", "Patient.id", "identity", "high"),
        new MigrateMappingRule("Patient", "MEDRECNO", "Patient.identifier", "medical-record identifier", "high"),
        new MigrateMappingRule("Patient", "FIRSTNAME/LASTNAME/MIDDLENAME/SUFFIX", "Patient.name", "human-name assembly", "high"),
        new MigrateMappingRule("Patient", "BIRTHDATE", "Patient.birthDate", "date normalization", "high"),
        new MigrateMappingRule("Patient", "SEX", "Patient.gender", "vendor status map", "medium"),
        new MigrateMappingRule("Patient", "ADDRESS1/ADDRESS2/CITY/STATE/ZIP/COUNTRY", "Patient.address", "address assembly", "high"),
        new MigrateMappingRule("Patient", "EMAIL", "Patient.telecom", "email contact", "high"),
        new MigrateMappingRule("Patient", "RACE/ETHNICITY/LANGCODE", "Patient.extension/communication", "code normalization", "medium"),

        new MigrateMappingRule("Encounter", "DID", "Encounter.id", "identity", "high"),
        new MigrateMappingRule("Encounter", "PATIENTID", "Encounter.subject.reference", "Patient reference", "high"),
        new MigrateMappingRule("Encounter", "CHANGE", "Encounter.status", "vendor status map", "medium"),
        new MigrateMappingRule("Encounter", "VISIT_DATE/PUBTIME", "Encounter.period", "period normalization", "medium"),
        new MigrateMappingRule("Encounter", "PARTICIPANTS", "Encounter.participant", "participant projection", "medium"),

        new MigrateMappingRule("Observation", "OID", "Observation.id", "identity", "high"),
        new MigrateMappingRule("Observation", "PATIENTID", "Observation.subject.reference", "Patient reference", "high"),
        new MigrateMappingRule("Observation", "STATE", "Observation.status", "vendor status map", "medium"),
        new MigrateMappingRule("Observation", "LOINCCODE/CPTCODE/ICD10CODE/SNOMEDCODE", "Observation.code", "coding priority", "medium"),
        new MigrateMappingRule("Observation", "VALUE/UNITS", "Observation.value[x]", "typed value and unit", "medium"),

        new MigrateMappingRule("Condition", "PRID", "Condition.id", "identity", "high"),
        new MigrateMappingRule("Condition", "PATIENTID", "Condition.subject.reference", "Patient reference", "high"),
        new MigrateMappingRule("Condition", "STOPREASON", "Condition.clinicalStatus", "vendor status map", "medium"),
        new MigrateMappingRule("Condition", "SNOMEDCODE/ICD10CODE/ICD9CODE", "Condition.code", "coding priority", "medium"),

        new MigrateMappingRule("MedicationRequest", "MID/MEDICATEGROUPID", "MedicationRequest.id", "identity", "high"),
        new MigrateMappingRule("MedicationRequest", "PATIENTID", "MedicationRequest.subject.reference", "Patient reference", "high"),
        new MigrateMappingRule("MedicationRequest", "CHANGE/STOPREASON", "MedicationRequest.status", "vendor status map", "medium"),
        new MigrateMappingRule("MedicationRequest", "RXNORM/NDCNUM/SNOMEDCODE/DRUGNAME", "MedicationRequest.medication[x]", "coding priority", "medium"),
        new MigrateMappingRule("MedicationRequest", "DOSE/DOSE_UNIT/ROUTE/PERIOD/PERIOD_UNIT", "MedicationRequest.dosageInstruction", "dosage assembly", "medium"),

        new MigrateMappingRule("Procedure", "OID", "Resource.id", "identity", "high"),
        new MigrateMappingRule("Procedure", "PATIENTID", "Resource.subject.reference", "Patient reference", "high"),
        new MigrateMappingRule("Procedure", "CODE", "Resource.code", "CPT-driven resource classification", "medium"),
        new MigrateMappingRule("Procedure", "STATUS/CHANGE", "Resource.status", "vendor status map", "medium"),
        new MigrateMappingRule("Procedure", "SERVICEDATE/PERFORMER", "Resource.performed[x]/performer", "date and performer projection", "medium")
    ];

    public string AdapterKey => "centricity";

    /// <summary>
    /// Returns the same static list on each call, with no copy.
    /// </summary>
    public IReadOnlyList<MigrateMappingRule> GetRules() => Rules;

    /// <summary>
    /// The family match ignores case, so ["procedure"] yields the polymorphism item while
    /// ["Encounter", "Patient"] yields an empty list. A null collection throws before any lookup.
    /// </summary>
    public IReadOnlyList<MigrateLossItem> GetLossItems(IReadOnlyCollection<string> resourceFamilies)
    {
        ArgumentNullException.ThrowIfNull(resourceFamilies);
        if (!resourceFamilies.Contains("Procedure", StringComparer.OrdinalIgnoreCase))
        {
            return [];
        }

        return
        [
            new MigrateLossItem(
                "procedure-polymorphism",
                "review-required",
                "CPT-range classification may emit Procedure, Immunization, MedicationAdministration, or ServiceRequest; review customer-specific code ranges.")
        ];
    }
}
