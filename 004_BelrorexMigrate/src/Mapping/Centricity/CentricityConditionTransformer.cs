using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping.Centricity.StatusMaps;

namespace Belrorex.Migrate.Mapping.Centricity;

/// <summary>
/// Maps one <c>FHIR_CONDITIONVIEW</c> row to a FHIR R4 <see cref="Condition"/>.
/// </summary>
/// <remarks>
/// <para>
/// Source view: <c>FHIR_CONDITIONVIEW</c> — Centricity's pre-joined problem-list / HxSn
/// view that consolidates the eight EMR-side problem/history tables (<c>PROBLEM</c>,
/// <c>PROBLEMLIST</c>, <c>PROBLEMLIST_HX</c>, <c>HxSn</c>, <c>HxSn_NHE</c>, <c>HIST</c>,
/// <c>ASSESSMENT</c>, <c>ASSESSMENT_GROUP</c>) into one uniform-column stream.
/// </para>
/// <para>
/// <b>Why one transformer covers eight source tables:</b> decoupling. Source-table
/// variance lives in the reader SQL; the mapping layer only sees the uniform column
/// stream and stays a pure scalar transform. The mapper's input is the row; the read
/// strategy is out of scope.
/// </para>
/// <para>
/// Column shape consumed: resource id via <c>PRID</c> (required); patient link
/// via <c>PATIENTID</c>; category via <c>CATEGORY</c> (SNOMED system for <c>108369006</c>,
/// the condition-category system otherwise); codings from <c>SNOMEDCODE</c>,
/// <c>ICD10CODE</c> and <c>ICD9CODE</c> with the matching <c>…DESC</c> as display;
/// onset and abatement via <c>STARTDATE</c> and <c>STOPDATE</c>. Clinical status,
/// verification status and note come from <c>STOPREASON</c> via
/// <see cref="CentricityConditionStopReasonMap"/>; a row that map skips yields no resource.
/// </para>
/// <para>
/// Sensitive-chart posture: this transformer consults the injected
/// <see cref="ISensitiveChartPolicy"/> after composing the Condition; the
/// <see cref="Belrorex.Migrate.Mapping.Policies.RestrictedMetaSecurityPolicy"/>
/// tags <c>SENSITIVECHART = 1</c> rows with the FHIR-native RESTRICTED confidentiality code.
/// </para>
/// </remarks>
public sealed class CentricityConditionTransformer : IResourceTransformer<Hl7.Fhir.Model.Condition>
{
    /// <summary>The source view name this transformer enumerates.</summary>
    public const string SourceViewName = "FHIR_CONDITIONVIEW";

    private const string SnomedSystem = "http://snomed.info/sct";
    private const string Icd10System = "http://hl7.org/fhir/sid/icd-10-cm";
    private const string Icd9System = "http://hl7.org/fhir/sid/icd-9-cm";
    private const string ConditionCategorySystem = "http://terminology.hl7.org/CodeSystem/condition-category";

    private readonly ISensitiveChartPolicy _sensitiveChartPolicy;

    public CentricityConditionTransformer(
        ISensitiveChartPolicy sensitiveChartPolicy,
        CentricityWatermarks? watermarks = null)
    {
        ArgumentNullException.ThrowIfNull(sensitiveChartPolicy);
        _sensitiveChartPolicy = sensitiveChartPolicy;
        // FHIR_CONDITIONVIEW declares no watermark; the value is a declaration of the
        // source, never derived from rows.
        Watermark = (watermarks ?? new CentricityWatermarks()).None;
    }

    /// <inheritdoc />
    public string SourceView => SourceViewName;

    /// <inheritdoc />
    public SourceWatermark Watermark { get; }

    /// <inheritdoc />
    public Result<Hl7.Fhir.Model.Condition> Transform(ResourceRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var id = row.Get<string>("PRID");
        if (string.IsNullOrWhiteSpace(id))
        {
            return Result<Hl7.Fhir.Model.Condition>.Failure(
                Error.Validation("FHIR_CONDITIONVIEW row is missing required column PRID.", row.Get<string>("PATIENTID") ?? "<unknown>"));
        }

        var status = CentricityConditionStopReasonMap.Map(row.Get<string>("STOPREASON"));
        if (status.Skip)
        {
            // A skipped STOPREASON reports success with a null value rather than a failure, so the
            // row is neither quarantined nor persisted; callers must check for null.
            return Result<Hl7.Fhir.Model.Condition>.Success(null!);
        }

        var condition = new Hl7.Fhir.Model.Condition
        {
            Id = id,
            ClinicalStatus = status.ClinicalStatus,
            VerificationStatus = status.VerificationStatus,
        };

        var patientId = row.Get<string>("PATIENTID");
        // A blank PATIENTID leaves Subject unset instead of producing a reference like "Patient/".
        if (!string.IsNullOrWhiteSpace(patientId))
        {
            condition.Subject = new ResourceReference($"Patient/{patientId}");
        }

        var category = row.Get<string>("CATEGORY");
        if (!string.IsNullOrWhiteSpace(category))
        {
            // Ordinal comparison: only the exact string 108369006 is given the SNOMED system; any
            // other non-blank value, such as problem-list-item, is assumed to be a
            // condition-category code.
            var categorySystem = string.Equals(category, "108369006", StringComparison.Ordinal)
                ? SnomedSystem
                : ConditionCategorySystem;
            condition.Category.Add(new CodeableConcept(categorySystem, category));
        }

        var code = new CodeableConcept();
        // Codings are added in SNOMED, ICD-10, ICD-9 order and all present ones are kept, so a row
        // with SNOMED and ICD-10 codes yields two codings in that order.
        AppendIfPresent(code, row.Get<string>("SNOMEDCODE"), SnomedSystem, row.Get<string>("SNOMEDDESC"));
        AppendIfPresent(code, row.Get<string>("ICD10CODE"), Icd10System, row.Get<string>("ICD10DESC"));
        AppendIfPresent(code, row.Get<string>("ICD9CODE"), Icd9System, row.Get<string>("ICD9DESC"));
        // Code is set only when at least one coding was added, so a row with no codes has no code
        // element rather than an empty one.
        if (code.Coding.Count > 0)
        {
            condition.Code = code;
        }

        var startDate = row.Get<DateTime?>("STARTDATE");
        if (startDate is { } onset)
        {
            // The source DateTime is treated as UTC by pinning a zero offset regardless of its
            // Kind; a local-time value keeps its clock reading but is labelled +00:00.
            condition.Onset = new FhirDateTime(new DateTimeOffset(onset, TimeSpan.Zero));
        }
        var stopDate = row.Get<DateTime?>("STOPDATE");
        if (stopDate is { } abatement)
        {
            condition.Abatement = new FhirDateTime(new DateTimeOffset(abatement, TimeSpan.Zero));
        }

        if (!string.IsNullOrWhiteSpace(status.Note))
        {
            condition.Note.Add(new Annotation { Text = status.Note });
        }

        var decision = _sensitiveChartPolicy.Apply(row, condition);
        if (!decision.Include)
        {
            // Excluded sensitive rows follow the same null-success path as skipped rows, after the
            // full Condition has already been composed for the policy to inspect.
            return Result<Hl7.Fhir.Model.Condition>.Success(null!);
        }

        if (decision.MetaSecurity is not null)
        {
            // Meta is created only when a security tag is added, so untagged Conditions serialise
            // without a meta element.
            if (condition.Meta is null)
            {
                condition.Meta = new Meta();
            }
            condition.Meta.Security.Add(decision.MetaSecurity);
        }

        return Result<Hl7.Fhir.Model.Condition>.Success(condition);
    }

    private static void AppendIfPresent(CodeableConcept code, string? value, string system, string? display)
    {
        // Blank or whitespace codes are dropped; a description without its code is discarded too.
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
}
