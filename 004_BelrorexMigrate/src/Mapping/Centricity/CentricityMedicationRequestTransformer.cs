/*
 * Builds a FHIR MedicationRequest from one Centricity medication-view row. MEDICATEGROUPID is
 * required as the id. Status comes from a status map that combines the stop date, the change code
 * and the stop reason. Medication codings, dosage and authored date are each added only when their
 * source columns hold data. The sensitive-chart policy then sees the fully built request and
 * either drops it or adds a security label. AddCoding, BuildDosage and MapPeriodUnit are static
 * helpers that use only the row and their arguments.
 */
using System.Linq;
using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Analysis;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping.Centricity.StatusMaps;

namespace Belrorex.Migrate.Mapping.Centricity;

public sealed class CentricityMedicationRequestTransformer : IResourceTransformer<MedicationRequest>
{
    public const string SourceViewName = "FHIR_MEDICATEVIEW";
    private const string NdcSystem = "http://hl7.org/fhir/sid/ndc";
    private const string RxNormSystem = "http://www.nlm.nih.gov/research/umls/rxnorm";
    private const string SnomedSystem = "http://snomed.info/sct";

    private readonly ISensitiveChartPolicy _sensitiveChartPolicy;

    public CentricityMedicationRequestTransformer(ISensitiveChartPolicy sensitiveChartPolicy, CentricityWatermarks? watermarks = null)
    {
        ArgumentNullException.ThrowIfNull(sensitiveChartPolicy);
        _sensitiveChartPolicy = sensitiveChartPolicy;
        Watermark = (watermarks ?? new CentricityWatermarks()).None;
    }

    public string SourceView => SourceViewName;

    public SourceWatermark? Watermark { get; }

    public Result<MedicationRequest> Transform(ResourceRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var medicationRequestId = row.Get<string>("MEDICATEGROUPID");
        if (string.IsNullOrWhiteSpace(medicationRequestId))
        {
            // The failure is tied to MID when present, so a row without a group id can still be
            // traced.
            return Result<MedicationRequest>.Failure(Error.Validation(
                $"{SourceViewName} row is missing required column MEDICATEGROUPID.",
                row.Get<string>("MID") ?? "<unknown MID>"));
        }

        var status = CentricityMedicationRequestStatusMap.Map(
            stopDate: row.Get<DateTime?>("STOPDATE"),
            change: row.Get<int?>("CHANGE"),
            stopReason: row.Get<string>("STOPREASON"));

        var medicationRequest = new MedicationRequest
        {
            Id = medicationRequestId,
            Status = status,
            Intent = MedicationRequest.MedicationRequestIntent.Order
        };

        var patientId = row.Get<string>("PATIENTID");
        if (!string.IsNullOrWhiteSpace(patientId))
        {
            medicationRequest.Subject = new ResourceReference($"Patient/{patientId}");
        }

        var requesterId = row.Get<string>("PRESCRIBERID");
        if (!string.IsNullOrWhiteSpace(requesterId))
        {
            medicationRequest.Requester = new ResourceReference($"Practitioner/{requesterId}");
        }

        var medicationCode = new CodeableConcept();
        // Codings are added in NDC, RxNorm, SNOMED order, and each reuses DRUGNAME as its display.
        // Blank codes are skipped, so a row with only RXNORM and SNOMEDCODE gets two codings.
        AddCoding(medicationCode, row.Get<string>("NDCNUM"), NdcSystem, row.Get<string>("DRUGNAME"));
        AddCoding(medicationCode, row.Get<string>("RXNORM"), RxNormSystem, row.Get<string>("DRUGNAME"));
        AddCoding(medicationCode, row.Get<string>("SNOMEDCODE"), SnomedSystem, row.Get<string>("DRUGNAME"));
        // Medication is set only when at least one code exists. A row carrying a drug name but no
        // codes therefore has no medication at all.
        if (medicationCode.Coding.Count > 0)
        {
            var drugName = row.Get<string>("DRUGNAME");
            if (!string.IsNullOrWhiteSpace(drugName))
            {
                medicationCode.Text = drugName;
            }

            medicationRequest.Medication = medicationCode;
        }

        var dosage = BuildDosage(row);
        if (dosage is not null)
        {
            medicationRequest.DosageInstruction.Add(dosage);
        }

        var orderDate = row.Get<DateTime?>("ORDERDATE");
        if (orderDate is not null)
        {
            // The order date is stamped with a zero offset, the same way the other transformers
            // treat dates.
            medicationRequest.AuthoredOnElement = new FhirDateTime(new DateTimeOffset(orderDate.Value, TimeSpan.Zero));
        }

        var sensitiveDecision = _sensitiveChartPolicy.Apply(row, medicationRequest);
        if (!sensitiveDecision.Include)
        {
            // An excluded row returns a success holding null, not a failure.
            return Result<MedicationRequest>.Success(null!);
        }

        if (sensitiveDecision.MetaSecurity is not null)
        {
            medicationRequest.Meta ??= new Meta();
            medicationRequest.Meta.Security.Add(sensitiveDecision.MetaSecurity);
        }

        return Result<MedicationRequest>.Success(medicationRequest);
    }

    /// <summary>
    /// Skips null or whitespace values, so callers can pass raw columns without checking them
    /// first.
    /// </summary>
    private static void AddCoding(CodeableConcept code, string? value, string system, string? display)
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

    /// <summary>
    /// Returns null only when route, dose, period and both free-text columns are all empty.
    /// DOSE_UNIT or PERIOD_UNIT alone does not create a dosage.
    /// </summary>
    private static Dosage? BuildDosage(ResourceRow row)
    {
        var route = row.Get<string>("ROUTE");
        var dose = row.Get<decimal?>("DOSE");
        var doseUnit = row.Get<string>("DOSE_UNIT");
        var period = row.Get<decimal?>("PERIOD");
        var periodUnit = row.Get<string>("PERIOD_UNIT");
        var instructions = row.Get<string>("INSTRUCTIONS");
        var annotation = row.Get<string>("ANNOTATE");

        var textParts = new[] { instructions, annotation }
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToArray();

        if (string.IsNullOrWhiteSpace(route) && dose is null && period is null && textParts.Length == 0)
        {
            return null;
        }

        var dosage = new Dosage();
        if (textParts.Length > 0)
        {
            // Instructions come before annotation. For example, "Take with food" and "AM" become
            // "Take with food | AM".
            dosage.Text = string.Join(" | ", textParts);
        }

        if (!string.IsNullOrWhiteSpace(route))
        {
            dosage.Route = new CodeableConcept { Text = route };
        }

        // A dose with no unit still lets the dosage exist, for instance through its route or text,
        // but it adds no DoseAndRate entry.
        if (dose is not null && !string.IsNullOrWhiteSpace(doseUnit))
        {
            dosage.DoseAndRate.Add(new Dosage.DoseAndRateComponent
            {
                Dose = new Quantity(dose.Value, doseUnit, "http://unitsofmeasure.org")
            });
        }

        // Period and unit must both be present. An unrecognised unit keeps the period but leaves
        // PeriodUnit null.
        if (period is not null && !string.IsNullOrWhiteSpace(periodUnit))
        {
            dosage.Timing = new Timing
            {
                Repeat = new Timing.RepeatComponent
                {
                    Period = period.Value,
                    PeriodUnit = MapPeriodUnit(periodUnit)
                }
            };
        }

        return dosage;
    }

    /// <summary>
    /// Input is trimmed and lowercased, so " HR " maps to hours. Anything not listed, such as
    /// "hours", maps to null.
    /// </summary>
    private static Timing.UnitsOfTime? MapPeriodUnit(string raw) => raw.Trim().ToLowerInvariant() switch
    {
        "s" => Timing.UnitsOfTime.S,
        "min" => Timing.UnitsOfTime.Min,
        "hr" or "h" => Timing.UnitsOfTime.H,
        "day" or "d" => Timing.UnitsOfTime.D,
        "wk" or "week" => Timing.UnitsOfTime.Wk,
        "mo" or "month" => Timing.UnitsOfTime.Mo,
        "yr" or "a" => Timing.UnitsOfTime.A,
        _ => null
    };
}
