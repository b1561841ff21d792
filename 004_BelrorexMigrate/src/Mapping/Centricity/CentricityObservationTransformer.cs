/*
 * Converts one Centricity observation-view row into a FHIR Observation; a row without OID is a
 * validation failure. The category is "laboratory" when lab-panel columns exist in the row and
 * "survey" otherwise. The code comes from the C1 taxonomy columns when C1_CODE is set, otherwise
 * from the LOINC, CPT, ICD-10 and SNOMED columns. When none of these codes is present, OBSNAME or
 * "Unknown" becomes the code text. The value is numeric only for numeric-typed rows that parse,
 * and the sensitive-chart policy finally decides whether to include the row and whether to add a
 * security label.
 */
using System.Globalization;
using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Analysis;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping.Centricity.StatusMaps;

namespace Belrorex.Migrate.Mapping.Centricity;

public sealed class CentricityObservationTransformer : IResourceTransformer<Observation>
{
    public const string SourceViewName = "FHIR_OBSERVATIONVIEW";
    private const string ObservationCategorySystem = "http://terminology.hl7.org/CodeSystem/observation-category";
    private const string LoincSystem = "http://loinc.org";
    private const string CptSystem = "http://www.ama-assn.org/go/cpt";
    private const string Icd10System = "http://hl7.org/fhir/sid/icd-10-cm";
    private const string SnomedSystem = "http://snomed.info/sct";

    private readonly ISensitiveChartPolicy _sensitiveChartPolicy;

    public CentricityObservationTransformer(ISensitiveChartPolicy sensitiveChartPolicy, CentricityWatermarks? watermarks = null)
    {
        ArgumentNullException.ThrowIfNull(sensitiveChartPolicy);
        _sensitiveChartPolicy = sensitiveChartPolicy;
        Watermark = (watermarks ?? new CentricityWatermarks()).None;
    }

    public string SourceView => SourceViewName;

    public SourceWatermark? Watermark { get; }

    public Result<Observation> Transform(ResourceRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var observationId = row.Get<string>("OID");
        if (string.IsNullOrWhiteSpace(observationId))
        {
            return Result<Observation>.Failure(Error.Validation(
                $"{SourceViewName} row is missing required column OID.",
                row.Get<string>("PATIENTID") ?? "<unknown>"));
        }

        var observation = new Observation
        {
            Id = observationId,
            Status = CentricityObservationStateMap.Map(row.Get<string>("STATE"))
        };

        var patientId = row.Get<string>("PATIENTID");
        if (!string.IsNullOrWhiteSpace(patientId))
        {
            observation.Subject = new ResourceReference($"Patient/{patientId}");
        }

        observation.Category.Add(new CodeableConcept(
            ObservationCategorySystem,
            HasLabPanel(row) ? "laboratory" : "survey",
            null));

        observation.Code = BuildCode(row) ?? new CodeableConcept { Text = row.Get<string>("OBSNAME") ?? "Unknown" };

        var effective = row.Get<DateTime?>("OBSDATE");
        if (effective is not null)
        {
            // OBSDATE is treated as UTC by giving it a zero offset.
            observation.Effective = new FhirDateTime(new DateTimeOffset(effective.Value, TimeSpan.Zero));
        }

        observation.Value = BuildValue(row);

        var sensitiveDecision = _sensitiveChartPolicy.Apply(row, observation);
        if (!sensitiveDecision.Include)
        {
            // An excluded row returns a success holding null, not a failure.
            return Result<Observation>.Success(null!);
        }

        if (sensitiveDecision.MetaSecurity is not null)
        {
            observation.Meta ??= new Meta();
            observation.Meta.Security.Add(sensitiveDecision.MetaSecurity);
        }

        return Result<Observation>.Success(observation);
    }

    /// <summary>
    /// Tests whether the columns exist in the row, not whether they hold values. An empty LOP_CODE
    /// column still marks the observation as laboratory.
    /// </summary>
    private static bool HasLabPanel(ResourceRow row) =>
        row.HasColumn("LOP_CODE")
        || row.HasColumn("LOP_NAME")
        || row.HasColumn("LOP_PANELID");

    private static CodeableConcept? BuildCode(ResourceRow row)
    {
        // When C1_CODE is present it wins outright, and the per-system code columns below are
        // ignored for that row.
        var taxonomyCode = row.Get<string>("C1_CODE");
        if (!string.IsNullOrWhiteSpace(taxonomyCode))
        {
            var coding = new Coding(
                MapCodingSystem(row.Get<string>("C1_CODING_SYSTEM_NAME")),
                taxonomyCode);

            var display = row.Get<string>("C1_DESCRIPTION");
            if (!string.IsNullOrWhiteSpace(display))
            {
                coding.Display = display;
            }

            return new CodeableConcept { Coding = { coding }, Text = display };
        }

        // The fallback codings keep a fixed LOINC, CPT, ICD-10, SNOMED order, each with OBSNAME as
        // its display. Returning null lets the caller fall back to a text-only code.
        var code = new CodeableConcept();
        AppendIfPresent(code, row.Get<string>("LOINCCODE"), LoincSystem, row.Get<string>("OBSNAME"));
        AppendIfPresent(code, row.Get<string>("CPTCODE"), CptSystem, row.Get<string>("OBSNAME"));
        AppendIfPresent(code, row.Get<string>("ICD10CODE"), Icd10System, row.Get<string>("OBSNAME"));
        AppendIfPresent(code, row.Get<string>("SNOMEDCODE"), SnomedSystem, row.Get<string>("OBSNAME"));

        return code.Coding.Count > 0 ? code : null;
    }

    /// <summary>
    /// Matching trims and uppercases the name, so " snomed ct " resolves to the SNOMED URI. An
    /// unmatched name is passed through as given, untrimmed, and a null name becomes "urn:unknown".
    /// </summary>
    private static string MapCodingSystem(string? systemName) => systemName?.Trim().ToUpperInvariant() switch
    {
        "LOINC" => LoincSystem,
        "CPT-4" or "CPT" => CptSystem,
        "ICD10" or "ICD-10" or "ICD-10-CM" => Icd10System,
        "SNOMED" or "SNOMED-CT" or "SNOMED CT" => SnomedSystem,
        _ => systemName ?? "urn:unknown"
    };

    private static void AppendIfPresent(CodeableConcept code, string? value, string system, string? display)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var coding = new Coding(system, value);
        if (!string.IsNullOrWhiteSpace(display))
        {
            coding.Display = display;
        }

        code.Coding.Add(coding);
    }

    private static DataType? BuildValue(ResourceRow row)
    {
        var value = row.Get<string>("VALUE");
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var observationType = row.Get<string>("OBSTYPE")?.Trim().ToUpperInvariant();
        // Only OBSTYPE "N", in any case and after trimming, gets a Quantity, and only if the value
        // parses with invariant culture. "1,234.5" gives 1234.5, while "<5" or a non-numeric type
        // falls through to a string value.
        if (observationType == "N" && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var numeric))
        {
            var unit = row.Get<string>("UNITS");
            // A missing UNITS column produces an empty unit string rather than no unit.
            return new Quantity(numeric, unit ?? string.Empty, "http://unitsofmeasure.org");
        }

        return new FhirString(value);
    }
}
