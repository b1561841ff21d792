/*
 * Turns one procedure-view row into one of four FHIR resources, or into a validation failure when
 * OID is blank. Transform first asks the injected classifier for a target type. A null answer
 * skips the row; any type other than Immunization, MedicationAdministration or ServiceRequest
 * becomes a Procedure. Each builder reads the CODE, NAME or DESCRIPTION, PATIENTID and SERVICEDATE
 * columns through the shared BuildCptCoding and BuildSubject helpers. The sensitive-chart policy
 * then sees the finished resource and may drop it, reported as a success carrying null, or add a
 * security label.
 */
using Hl7.Fhir.Model;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;

namespace Belrorex.Migrate.Mapping.Centricity;

/// <summary>
/// Maps a Centricity <c>FHIR_PROCEDUREVIEW</c> row to one of four FHIR R4
/// resource types, chosen by the injected <see cref="IRowClassifier{TResource}"/>:
/// <list type="bullet">
///   <item><description><see cref="Procedure"/>: performed procedures and any row the classifier does not place elsewhere.</description></item>
///   <item><description><see cref="Immunization"/>: vaccine administrations.</description></item>
///   <item><description><see cref="MedicationAdministration"/>: drug administrations.</description></item>
///   <item><description><see cref="ServiceRequest"/>: orders not yet completed.</description></item>
/// </list>
///
/// The OID column is required and becomes the resource id; the subject (or
/// patient) reference is <c>Patient/{PATIENTID}</c> when PATIENTID is present.
///
/// <c>Procedure.status</c> comes from <see cref="StatusMaps.CentricityProcedureStatusMap"/>.
/// The injected <see cref="ISensitiveChartPolicy"/> decides whether the row is
/// included and may supply a meta.security Coding.
/// </summary>
public sealed class CentricityProcedureTransformer : IResourceTransformer<Resource>
{
    public const string SourceViewName = "FHIR_PROCEDUREVIEW";

    private const string CptSystem = "http://www.ama-assn.org/go/cpt";

    private readonly IRowClassifier<Procedure> _classifier;
    private readonly ISensitiveChartPolicy _sensitiveChartPolicy;

    /// <summary>
    /// Both collaborators are required. The watermark is the registry's None entry, taken from a
    /// fresh registry when none is injected.
    /// </summary>
    public CentricityProcedureTransformer(
        IRowClassifier<Procedure> classifier,
        ISensitiveChartPolicy sensitiveChartPolicy,
        CentricityWatermarks? watermarks = null)
    {
        ArgumentNullException.ThrowIfNull(classifier);
        ArgumentNullException.ThrowIfNull(sensitiveChartPolicy);
        _classifier = classifier;
        _sensitiveChartPolicy = sensitiveChartPolicy;
        Watermark = (watermarks ?? new CentricityWatermarks()).None;
    }

    public string SourceView => SourceViewName;

    public SourceWatermark Watermark { get; }

    /// <summary>
    /// A row declined by the classifier or excluded by the policy returns Success with a null
    /// value, so the caller must check the value and not only the flag.
    /// </summary>
    public Result<Resource> Transform(ResourceRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var resourceId = row.Get<string>("OID");
        if (string.IsNullOrWhiteSpace(resourceId))
        {
            // A row without an OID has no id to report, so PATIENTID, or the placeholder when it
            // is null, identifies the row in the error.
            return Result<Resource>.Failure(Error.Validation(
                $"{SourceViewName} row is missing required column OID.",
                recordIdentifier: row.Get<string>("PATIENTID") ?? "<unknown>"));
        }

        var classifiedType = _classifier.Classify(row);
        if (classifiedType is null)
        {
            // The classifier declined the row: skip it.
            return Result<Resource>.Success(null!);
        }

        // The guards compare Type objects for exact equality. typeof(Procedure) and any unexpected
        // type both take the default arm, whose cast gives the switch a common Resource type.
        var resource = (classifiedType switch
        {
            _ when classifiedType == typeof(Immunization) => BuildImmunization(row, resourceId),
            _ when classifiedType == typeof(MedicationAdministration) => BuildMedicationAdministration(row, resourceId),
            _ when classifiedType == typeof(ServiceRequest) => BuildServiceRequest(row, resourceId),
            _ => (Resource)BuildProcedure(row, resourceId),
        })!;

        // Sensitive policy is applied last, once the resource is fully built.
        var sensitiveDecision = _sensitiveChartPolicy.Apply(row, resource);
        if (!sensitiveDecision.Include)
        {
            // Excluded by the policy: skip this row.
            return Result<Resource>.Success(null!);
        }

        if (sensitiveDecision.MetaSecurity is not null)
        {
            resource.Meta ??= new Meta();
            resource.Meta.Security.Add(sensitiveDecision.MetaSecurity);
        }

        return Result<Resource>.Success(resource);
    }

    private static Procedure BuildProcedure(ResourceRow row, string resourceId)
    {
        // Status comes from the status map applied to STATUS and the nullable CHANGE column.
        // Unlike the other builders, Subject stays null when PATIENTID is blank.
        var procedure = new Procedure
        {
            Id = resourceId,
            Status = StatusMaps.CentricityProcedureStatusMap.Map(
                row.Get<string>("STATUS"),
                row.Get<int?>("CHANGE")),
            Code = BuildCptCoding(row),
            Subject = BuildSubject(row),
        };

        // PERFORMER is used verbatim as a Practitioner id, so a value P7 becomes the reference
        // Practitioner/P7.
        var performer = row.Get<string>("PERFORMER");
        if (!string.IsNullOrWhiteSpace(performer))
        {
            procedure.Performer.Add(new Procedure.PerformerComponent
            {
                Actor = new ResourceReference($"Practitioner/{performer}"),
            });
        }

        var serviceDate = row.Get<DateTime?>("SERVICEDATE");
        if (serviceDate.HasValue)
        {
            // The SERVICEDATE clock reading is labeled with offset zero, so 09:15 becomes
            // 09:15+00:00; the time is not shifted.
            procedure.Performed = new FhirDateTime(new DateTimeOffset(serviceDate.Value, TimeSpan.Zero));
        }

        return procedure;
    }

    private static Immunization BuildImmunization(ResourceRow row, string resourceId)
    {
        // Status is fixed at completed regardless of STATUS. Patient falls back to an empty
        // reference when PATIENTID is blank.
        var immunization = new Immunization
        {
            Id = resourceId,
            Status = Immunization.ImmunizationStatusCodes.Completed,
            VaccineCode = BuildCptCoding(row),
            Patient = BuildSubject(row) ?? new ResourceReference(),
        };

        var serviceDate = row.Get<DateTime?>("SERVICEDATE");
        if (serviceDate.HasValue)
        {
            immunization.Occurrence = new FhirDateTime(new DateTimeOffset(serviceDate.Value, TimeSpan.Zero));
        }

        var performer = row.Get<string>("PERFORMER");
        if (!string.IsNullOrWhiteSpace(performer))
        {
            immunization.Performer.Add(new Immunization.PerformerComponent
            {
                Actor = new ResourceReference($"Practitioner/{performer}"),
            });
        }

        return immunization;
    }

    private static MedicationAdministration BuildMedicationAdministration(ResourceRow row, string resourceId)
    {
        var medicationAdministration = new MedicationAdministration
        {
            Id = resourceId,
            Status = MedicationAdministration.MedicationAdministrationStatusCodes.Completed,
            Medication = BuildCptCoding(row),
            Subject = BuildSubject(row) ?? new ResourceReference(),
        };

        var serviceDate = row.Get<DateTime?>("SERVICEDATE");
        if (serviceDate.HasValue)
        {
            medicationAdministration.Effective = new FhirDateTime(new DateTimeOffset(serviceDate.Value, TimeSpan.Zero));
        }

        var performer = row.Get<string>("PERFORMER");
        if (!string.IsNullOrWhiteSpace(performer))
        {
            medicationAdministration.Performer.Add(new MedicationAdministration.PerformerComponent
            {
                Actor = new ResourceReference($"Practitioner/{performer}"),
            });
        }

        return medicationAdministration;
    }

    private static ServiceRequest BuildServiceRequest(ResourceRow row, string resourceId)
    {
        // Each row classified here becomes an active request with order intent, and no performer
        // is read for it.
        var serviceRequest = new ServiceRequest
        {
            Id = resourceId,
            Status = RequestStatus.Active,
            Intent = RequestIntent.Order,
            Code = BuildCptCoding(row),
            Subject = BuildSubject(row) ?? new ResourceReference(),
        };

        var serviceDate = row.Get<DateTime?>("SERVICEDATE");
        if (serviceDate.HasValue)
        {
            serviceRequest.Occurrence = new FhirDateTime(new DateTimeOffset(serviceDate.Value, TimeSpan.Zero));
        }

        return serviceRequest;
    }

    /// <summary>
    /// NAME is preferred, and DESCRIPTION is used only when NAME is null, because ?? does not treat
    /// blank text as missing. With no CODE the concept carries only Text. Otherwise it holds one
    /// CPT Coding, with Display set only for non-blank text, and the same text as Text. For
    /// example, CODE 12345 with a null NAME and DESCRIPTION Biopsy gives coding 12345 displayed as
    /// Biopsy.
    /// </summary>
    private static CodeableConcept BuildCptCoding(ResourceRow row)
    {
        var code = row.Get<string>("CODE");
        var name = row.Get<string>("NAME") ?? row.Get<string>("DESCRIPTION");

        if (string.IsNullOrWhiteSpace(code))
        {
            return new CodeableConcept { Text = name };
        }

        var coding = new Coding(CptSystem, code);
        if (!string.IsNullOrWhiteSpace(name))
        {
            coding.Display = name;
        }

        return new CodeableConcept { Coding = { coding }, Text = name };
    }

    /// <summary>
    /// Returns Patient/{PATIENTID}, or null for a blank id. Every builder except BuildProcedure
    /// replaces a null with an empty reference.
    /// </summary>
    private static ResourceReference? BuildSubject(ResourceRow row)
    {
        var patientId = row.Get<string>("PATIENTID");
        if (!string.IsNullOrWhiteSpace(patientId))
        {
            return new ResourceReference($"Patient/{patientId}");
        }

        return null;
    }
}
