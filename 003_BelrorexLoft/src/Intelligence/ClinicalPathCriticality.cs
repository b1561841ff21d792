using Belrorex.Loft.Flow;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Decides how severe a deviation at a given clinical field path or container is: a deviation is
/// scored critical when its path falls in the catalog of clinically important paths for the standard.
///
/// <para>Every path outside the catalog is a Warning at most — it surfaces, it never pages.</para>
/// </summary>
public sealed class ClinicalPathCriticality
{
    /// <summary>
    /// Used only to resolve "$container:" paths in ContainerOf.
    /// </summary>
    private readonly FieldShapeLanes _lanes;

    // Critical-path PREFIX catalogs: any added/missing deviation at or under one of these fires the
    // alert. Seeded from key paths per family — extension is a table edit, not a code change.
    private static readonly Dictionary<string, string[]> CriticalPrefixes = new(StringComparer.Ordinal)
    {
        ["FHIR"] =
        [
            "Patient.identifier", "Patient.name", "Patient.birthDate",
            "Observation.value", "Observation.code",
            "MedicationRequest.medication", "MedicationRequest.dosageInstruction",
            "Condition.code", "AllergyIntolerance.code",
            "Immunization.vaccineCode", "DiagnosticReport.code"
        ],
        ["NCPDP"] =
        [
            "Patient", "MedicationPrescribed", "MedicationDispensed",
            "DrugCoded", "DrugDescription", "Quantity", "Sig"
        ],
        ["X12"] =
        [
            // Subscriber identification and the service-line / health-care-code paths.
            "NM1.09", "HI.", "SV1.01", "SV2.02", "DMG.02"
        ],
        ["CCDA"] =
        [
            "ClinicalDocument.recordTarget",
            "ClinicalDocument.component.structuredBody.component.section.entry"
        ]
    };

    // Critical CONTAINER catalogs: an added or missing INSTANCE of one of these containers is
    // rated higher. For X12 these are loop/segment IDs.
    private static readonly Dictionary<string, string[]> CriticalContainers = new(StringComparer.Ordinal)
    {
        ["FHIR"] = ["Patient", "Patient.identifier", "Patient.name", "Observation", "Observation.value",
                    "Observation.code", "MedicationRequest", "Condition", "AllergyIntolerance"],
        ["NCPDP"] = ["Message.Body", "Message.Body.NewRx", "Message.Header"],
        ["X12"] = ["ISA", "GS", "ST", "SE", "GE", "IEA", "NM1", "HI", "CLM"],
        ["CCDA"] = []
    };

    public ClinicalPathCriticality(FieldShapeLanes? lanes = null)
    {
        _lanes = lanes ?? new FieldShapeLanes();
    }

    /// <summary>The criticality catalog family for a standard, or null when none is seeded.</summary>
    public string? CatalogFor(string? standard)
    {
        // Any standard without a seeded catalog, such as HL7 v2 or an unrecognised or null value,
        // maps to null. Callers treat null as the HL7 v2 rules.
        return MessageClassResolver.NormalizeStandard(standard) switch
        {
            "FHIR" => "FHIR",
            "NCPDP" => "NCPDP",
            "X12" => "X12",
            "CCDA" => "CCDA",
            _ => null
        };
    }

    /// <summary>The clinical container key for a deviation path, per standard's naming scheme.</summary>
    public string ContainerOf(string? standard, string path)
    {
        // For standards without a catalog, the container comes from the HL7 segment-name
        // extraction instead.
        if (CatalogFor(standard) is null)
            return Hl7FieldCriticality.ExtractSegmentName(path);

        // Synthetic container paths are resolved by the lanes; leaf paths live under their final
        // dot-separated segment ("ISA" → "ISA", "NM1.09" → "NM1").
        if (path.StartsWith("$container:", StringComparison.Ordinal))
            return _lanes.ContainerFromPath(path);
        // Cuts at the last dot: "NM1.09" → "NM1", "Patient.name.given" → "Patient.name". A path
        // with no dot, or only a leading dot, is returned whole.
        var dot = path.LastIndexOf('.');
        return dot > 0 ? path[..dot] : path;
    }

    /// <summary>Severity for a deviation at a LEAF path (path-based catalog).</summary>
    public DeviationSeverity AssessLeaf(string? standard, string path)
    {
        // A null catalog family becomes the empty key, which is never present, so the lookup
        // yields null.
        var catalog = CriticalPrefixes.GetValueOrDefault(CatalogFor(standard) ?? string.Empty);
        if (catalog is null)
            return DeviationSeverity.Warning; // no catalog for this standard — never page blind

        // This is a case-insensitive prefix test, not a segment match. NCPDP "Patient" also
        // matches "PatientNote", while X12 "HI." carries a dot so "HIx" does not match.
        return catalog.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            ? DeviationSeverity.Critical
            : DeviationSeverity.Warning;
    }

    /// <summary>Severity for a deviation AT a container — missing instances of critical containers page.</summary>
    public DeviationSeverity AssessContainer(string? standard, string container, DeviationType type)
    {
        var catalogKey = CatalogFor(standard);
        if (catalogKey is null)
            return AssessHl7Container(container, type);

        // CCDA's container list is empty, so CCDA containers never rate Critical. A missing CCDA
        // container is at most a Warning.
        var criticalContainer = (CriticalContainers.GetValueOrDefault(catalogKey) ?? [])
            .Any(c => container.Equals(c, StringComparison.OrdinalIgnoreCase));

        // New container: critical container added → Warning; else Info.
        if (type == DeviationType.NewSegment)
            return criticalContainer ? DeviationSeverity.Warning : DeviationSeverity.Info;

        // Missing container: a critical one being gone is the clearest "content reduced" signal.
        return criticalContainer ? DeviationSeverity.Critical : DeviationSeverity.Warning;
    }

    // HL7 v2 containers: Z-segments are INFO; a new standard segment is WARNING; a missing core
    // segment (MSH, PID, PV1, OBR, OBX) is CRITICAL and any other missing standard segment WARNING.
    private static DeviationSeverity AssessHl7Container(string container, DeviationType type)
    {
        // The Z test ignores case, but the core-segment test below is exact and case-sensitive, so
        // "pid" is not treated as core.
        var isZ = container.StartsWith("Z", StringComparison.OrdinalIgnoreCase);

        var isCore =
            container == "MSH" || container == "PID" || container == "PV1" ||
            container == "OBR" || container == "OBX";

        // Additions never page: an added segment is at most a Warning, and a Z-segment addition is
        // Info.
        if (type == DeviationType.NewSegment)
        {
            if (!isZ) return DeviationSeverity.Warning;
            return DeviationSeverity.Info;
        }

        // The core check comes before the Z check, though no core name starts with Z.
        if (isCore) return DeviationSeverity.Critical;
        if (!isZ) return DeviationSeverity.Warning;
        return DeviationSeverity.Info;
    }
}
