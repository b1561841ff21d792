/*
 * Rebuilds C-CDA patient data from a FHIR bundle JSON string. FromBundle parses the JSON once,
 * flattens it into a list of resource elements through Resources, takes the first Patient, and
 * routes Condition, Observation, MedicationRequest and Encounter resources to their own parsers.
 * Those parsers share small readers (Str, Date, Nested, Concept), and Str and Date return null for
 * absent or wrongly typed properties. A parser that returns null drops that resource from the
 * result. Document metadata comes from the options object, not from the bundle.
 */
using System.Globalization;
using System.Text.Json;

namespace Belrorex.Migrate.Ccda;

/// <summary>
/// Projects a US Core FHIR R4 bundle back into
/// <see cref="CcdaPatientData"/>, so a migrated record can be exported as
/// clinical-note C-CDA. Dependency-free: parses the bundle's resource shapes
/// directly with System.Text.Json.
///
/// This is intentionally a narrow round-trip, not a general FHIR-to-CDA
/// mapper: it reads exactly the resources the migrator writes (Patient,
/// Condition, Observation, MedicationRequest, Encounter) and maps what those
/// shapes carry. A code's coding system is recovered from its FHIR URI;
/// a coding with no known system is treated as SNOMED CT.
/// </summary>
public static class FhirCcdaProjection
{
    /// <summary>
    /// Reconstructs typed C-CDA patient data from a bundle's resources.
    /// </summary>
    public static CcdaPatientData FromBundle(string bundleJson, CcdaProjectionOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundleJson);
        ArgumentNullException.ThrowIfNull(options);

        // The JsonElements in resources stay valid only until doc is disposed at the end of this
        // method. Every projection below is therefore materialized with ToList inside the
        // initializer, before the return, and keeps only strings and numbers read out of the JSON.
        using var doc = JsonDocument.Parse(bundleJson);
        var resources = Resources(doc.RootElement).ToList();

        // FirstOrDefault on a struct sequence yields a default JsonElement whose ValueKind is
        // Undefined, so the Object check below is what detects a missing Patient. If there are
        // several Patients, only the first is used.
        var patient = resources.FirstOrDefault(r => ResourceType(r) == "Patient");
        if (patient.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("FHIR bundle contains no Patient resource.", nameof(bundleJson));
        }

        // Problems needs no OfType filter because ParseProblem always returns an object. The other
        // parsers can return null, and OfType removes those entries.
        return new CcdaPatientData
        {
            DocumentId = options.DocumentId,
            EffectiveTime = options.EffectiveTime,
            Author = options.Author,
            Custodian = options.Custodian,
            Patient = ParsePatient(patient, options.AssigningAuthorityOid),
            Problems = resources
                .Where(r => ResourceType(r) == "Condition")
                .Select(ParseProblem)
                .ToList(),
            Results = resources
                .Where(r => ResourceType(r) == "Observation")
                .Select(ParseResult)
                .OfType<CcdaResult>()
                .ToList(),
            Medications = resources
                .Where(r => ResourceType(r) == "MedicationRequest")
                .Select(ParseMedication)
                .OfType<CcdaMedication>()
                .ToList(),
            Encounters = resources
                .Where(r => ResourceType(r) == "Encounter")
                .Select(ParseEncounter)
                .OfType<CcdaEncounter>()
                .ToList(),
        };
    }

    // Both shapes Belrorex writes: a transaction with entry[].resource, or a
    // bare resource body.
    private static IEnumerable<JsonElement> Resources(JsonElement root)
    {
        // A bundle with an entry array never yields its root, even when the root has a
        // resourceType. An empty entry array yields nothing, and FromBundle then throws for the
        // missing Patient. Entries without an object-valued resource are skipped.
        if (root.TryGetProperty("entry", out var entry) && entry.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in entry.EnumerateArray())
            {
                if (item.TryGetProperty("resource", out var r) && r.ValueKind == JsonValueKind.Object)
                {
                    yield return r;
                }
            }

            yield break;
        }

        // A single resource posted without a bundle wrapper is treated as a one-resource bundle.
        // Any other shape yields no resources.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("resourceType", out _))
        {
            yield return root;
        }
    }

    private static readonly Dictionary<string, string> SystemOids =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["http://snomed.info/sct"] = "2.16.840.1.113883.6.96",
            ["http://loinc.org"] = "2.16.840.1.113883.6.1",
            ["http://www.nlm.nih.gov/research/umls/rxnorm"] = "2.16.840.1.113883.6.88",
            ["http://hl7.org/fhir/sid/icd-10-cm"] = "2.16.840.1.113883.6.90",
            ["http://hl7.org/fhir/sid/icd-10"] = "2.16.840.1.113883.6.3"
        };

    private const string SnomedOid = "2.16.840.1.113883.6.96";
    private const string LoincOid = "2.16.840.1.113883.6.1";
    private const string RxNormOid = "2.16.840.1.113883.6.88";
    private static CcdaPatient ParsePatient(JsonElement p, string authorityOid)
    {
        // Prefer the official (current or married-name) name over a maiden name.
        var name = default(JsonElement);
        // The first object in the array is the fallback, and the first "official" name overrides
        // it. For example, [{use:"maiden"}, {use:"official"}] picks the second, while
        // [{use:"usual"}, {use:"nickname"}] keeps the first. A leading non-object entry is
        // replaced by the next candidate.
        if (p.TryGetProperty("name", out var names) && names.ValueKind == JsonValueKind.Array)
        {
            foreach (var candidate in names.EnumerateArray())
            {
                if (name.ValueKind != JsonValueKind.Object)
                {
                    name = candidate;
                }

                if (Str(candidate, "use") == "official")
                {
                    name = candidate;
                    break;
                }
            }
        }

        var (race, raceDisplay) = OmbCoding(p, "us-core-race");
        var (ethnicity, ethnicityDisplay) = OmbCoding(p, "us-core-ethnicity");

        return new CcdaPatient
        {
            Mrn = MrnValue(p) ?? Str(p, "id") ?? throw new ArgumentException("Patient has no MRN or id."),
            AssigningAuthorityOid = authorityOid,
            GivenNames = name.ValueKind == JsonValueKind.Object && name.TryGetProperty("given", out var g) && g.ValueKind == JsonValueKind.Array
                ? g.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToList()
                : [],
            FamilyName = name.ValueKind == JsonValueKind.Object ? Str(name, "family") ?? "" : "",
            GenderCode = Str(p, "gender") switch { "male" => "M", "female" => "F", _ => "UN" },
            BirthDate = DateOnly.TryParse(Str(p, "birthDate"), CultureInfo.InvariantCulture, out var dob) ? dob : null,
            RaceCode = race,
            RaceDisplay = raceDisplay,
            EthnicityCode = ethnicity,
            EthnicityDisplay = ethnicityDisplay,
        };
    }

    private static CcdaProblem ParseProblem(JsonElement c) => new()
    {
        Code = Concept(c, "code") ?? new CcdaCodedConcept("55607006", SnomedOid, "SNOMED CT", "Problem"),
        OnsetDate = Date(c, "onsetDateTime"),
        ResolvedDate = Date(c, "abatementDateTime"),
        Active = Nested(c, "clinicalStatus", "coding") is { } cs && cs.EnumerateArray().Any(x => Str(x, "code") == "active"),
    };

    private static CcdaResult? ParseResult(JsonElement o)
    {
        // Only laboratory Observations with a JSON number in valueQuantity.value survive. A string
        // value such as "5.2", or a valueString or valueCodeableConcept, drops the Observation.
        if (!IsLaboratory(o) ||
            !o.TryGetProperty("valueQuantity", out var q) ||
            !q.TryGetProperty("value", out var value) ||
            value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        var code = Concept(o, "code");
        return new CcdaResult
        {
            LoincCode = code?.Code ?? "",
            DisplayName = code?.DisplayName ?? "Result",
            Value = value.GetDouble(),
            Unit = Str(q, "unit"),
            EffectiveTime = Date(o, "effectiveDateTime") ?? DateTimeOffset.MinValue,
        };
    }

    private static CcdaMedication? ParseMedication(JsonElement m)
    {
        var code = Concept(m, "medicationCodeableConcept");
        if (code is null)
        {
            return null;
        }

        return new CcdaMedication
        {
            RxNormCode = code.Code,
            DisplayName = code.DisplayName ?? code.Code,
            StartDate = Date(m, "authoredOn"),
            Active = Str(m, "status") is "active",
        };
    }

    private static CcdaEncounter? ParseEncounter(JsonElement e)
    {
        // An Encounter without a parseable period.start is dropped, because EffectiveTime is
        // required.
        var start = e.TryGetProperty("period", out var period) ? Date(period, "start") : null;
        if (start is null)
        {
            return null;
        }

        var type = e.TryGetProperty("type", out var types) && types.ValueKind == JsonValueKind.Array
            ? types.EnumerateArray().Select(t => Concept(t, null)).FirstOrDefault(c => c is not null)
            : null;

        return new CcdaEncounter
        {
            Code = type ?? new CcdaCodedConcept("308335008", SnomedOid, "SNOMED CT", "Patient encounter procedure"),
            EffectiveTime = start.Value,
        };
    }

    private static string ResourceType(JsonElement r) => Str(r, "resourceType") ?? "";

    /// <summary>
    /// Numbers, booleans and nulls count as absent, so {"gender": 1} reads as null.
    /// </summary>
    private static string? Str(JsonElement el, string prop)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Nested calls TryGetProperty directly, so el and the value of a must be JSON objects. The
    /// inner value is returned whatever its kind.
    /// </summary>
    private static JsonElement? Nested(JsonElement el, string a, string b)
        => el.TryGetProperty(a, out var outer) && outer.TryGetProperty(b, out var inner) ? inner : null;

    /// <summary>
    /// AssumeUniversal reads a string without an offset as UTC. For example, "2020-03-01" becomes
    /// midnight UTC on that date.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement el, string prop)
        => Str(el, prop) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;

    private static string? MrnValue(JsonElement p)
    {
        if (!p.TryGetProperty("identifier", out var ids) || ids.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var id in ids.EnumerateArray())
        {
            // The first identifier whose type coding carries "MR" decides the result. If it has no
            // string value, null is returned without trying later identifiers.
            if (Nested(id, "type", "coding") is { } coding && coding.EnumerateArray().Any(c => Str(c, "code") == "MR"))
            {
                return Str(id, "value");
            }
        }

        return null;
    }

    private static (string? Code, string? Display) OmbCoding(JsonElement p, string slug)
    {
        if (!p.TryGetProperty("extension", out var ext) || ext.ValueKind != JsonValueKind.Array)
        {
            return (null, null);
        }

        foreach (var e in ext.EnumerateArray())
        {
            // The URL only has to end with the slug, so any extension base URL ending in
            // "us-core-race" matches.
            if (Str(e, "url")?.EndsWith(slug, StringComparison.Ordinal) != true)
            {
                continue;
            }

            if (e.TryGetProperty("extension", out var inner) && inner.ValueKind == JsonValueKind.Array)
            {
                foreach (var sub in inner.EnumerateArray())
                {
                    // The first ombCategory coding is returned. A matching extension without one
                    // lets the loop move on to later extensions.
                    if (Str(sub, "url") == "ombCategory" && sub.TryGetProperty("valueCoding", out var vc))
                    {
                        return (Str(vc, "code"), Str(vc, "display"));
                    }
                }
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Reads a coded concept from a FHIR element: a CodeableConcept (reads its
    /// coding array) when <paramref name="prop"/> is given, or the element
    /// itself when it is null.
    /// </summary>
    private static CcdaCodedConcept? Concept(JsonElement el, string? prop)
    {
        var codeable = prop is null
            ? el
            : el.TryGetProperty(prop, out var v) ? v : default;

        if (codeable.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!codeable.TryGetProperty("coding", out var coding) || coding.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        JsonElement? first = null;
        foreach (var g in coding.EnumerateArray())
        {
            first ??= g;
            if (Str(g, "system") is { } fhirSystem && SystemOids.ContainsKey(fhirSystem))
            {
                first = g;
                break;
            }
        }

        // Only the chosen coding is checked for a code. If it lacks one, the result is null even
        // when another coding has a code.
        if (first is not { } c || Str(c, "code") is not { } code)
        {
            return null;
        }

        // Map the coding's FHIR system URI to a vocabulary OID; a coding with
        // no known system falls back to SNOMED CT.
        var codingSystem = Str(c, "system");
        var oid = codingSystem is not null && SystemOids.TryGetValue(codingSystem, out var mapped) ? mapped : SnomedOid;
        // The code-system name is left null. The display falls back from the coding's display to
        // the CodeableConcept's text.
        return new CcdaCodedConcept(code, oid, null, Str(c, "display") ?? Str(codeable, "text"));
    }

    private static bool IsLaboratory(JsonElement o)
    {
        if (!o.TryGetProperty("category", out var cats) || cats.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var cat in cats.EnumerateArray())
        {
            // Any category coding with the code "laboratory" qualifies, whatever its system.
            if (cat.TryGetProperty("coding", out var codings) &&
                codings.ValueKind == JsonValueKind.Array &&
                codings.EnumerateArray().Any(c => Str(c, "code") == "laboratory"))
            {
                return true;
            }
        }

        return false;
    }
}
