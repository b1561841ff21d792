/*
 * Turns one Centricity encounter-view row into a FHIR Encounter, or reports a validation failure
 * when the row has no DID. Transform fills identity, status, subject, period, participants and
 * diagnoses from row columns, then passes the finished resource to the sensitive-chart policy.
 * That policy runs last because it sees the whole encounter. Its decision either drops the row or
 * adds a security label to Meta. The watermark is fixed when the transformer is constructed and is
 * not read again in Transform.
 */
using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Analysis;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping.Centricity.StatusMaps;

namespace Belrorex.Migrate.Mapping.Centricity;

public sealed class CentricityEncounterTransformer : IResourceTransformer<Encounter>
{
    public const string SourceViewName = "FHIR_ENCOUNTERVIEW";

    private readonly ISensitiveChartPolicy _sensitiveChartPolicy;

    public CentricityEncounterTransformer(ISensitiveChartPolicy sensitiveChartPolicy, CentricityWatermarks? watermarks = null)
    {
        ArgumentNullException.ThrowIfNull(sensitiveChartPolicy);
        _sensitiveChartPolicy = sensitiveChartPolicy;
        // Takes the None member of the supplied watermarks, or of a freshly built
        // CentricityWatermarks when none is given.
        Watermark = (watermarks ?? new CentricityWatermarks()).None;
    }

    public string SourceView => SourceViewName;

    public SourceWatermark? Watermark { get; }

    public Result<Encounter> Transform(ResourceRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var encounterId = row.Get<string>("DID");
        if (string.IsNullOrWhiteSpace(encounterId))
        {
            // The second argument carries PATIENTID so the failure can still be tied to a patient,
            // with "<unknown>" when that column is also absent.
            return Result<Encounter>.Failure(Error.Validation(
                $"{SourceViewName} row is missing required column DID.",
                row.Get<string>("PATIENTID") ?? "<unknown>"));
        }

        var encounter = new Encounter
        {
            Id = encounterId,
            Status = CentricityEncounterStatusMap.Map(row.Get<int?>("CHANGE")),
            Class = new Coding("http://terminology.hl7.org/CodeSystem/v3-ActCode", "AMB", "ambulatory")
        };

        var patientId = row.Get<string>("PATIENTID");
        if (!string.IsNullOrWhiteSpace(patientId))
        {
            encounter.Subject = new ResourceReference($"Patient/{patientId}");
        }

        var visitDate = row.Get<DateTime?>("VISIT_DATE");
        var pubTime = row.Get<DateTime?>("PUBTIME");
        if (visitDate is not null || pubTime is not null)
        {
            encounter.Period = new Period();
            if (visitDate is not null)
            {
                // The stored wall-clock value is given a zero offset, so VISIT_DATE becomes the
                // start and PUBTIME the end, each written as UTC. Either one can be missing on its
                // own.
                encounter.Period.Start = new FhirDateTime(new DateTimeOffset(visitDate.Value, TimeSpan.Zero)).Value;
            }

            if (pubTime is not null)
            {
                encounter.Period.End = new FhirDateTime(new DateTimeOffset(pubTime.Value, TimeSpan.Zero)).Value;
            }
        }

        var participants = row.Get<string>("PARTICIPANTS");
        if (!string.IsNullOrWhiteSpace(participants))
        {
            // Spaces, tabs and commas all act as separators. For example, "12, 34\t56" yields
            // Practitioner/12, Practitioner/34 and Practitioner/56. Duplicates are kept, so
            // "12,12" adds two participants.
            var participantRefs = participants
                .Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var participantRef in participantRefs)
            {
                encounter.Participant.Add(new Encounter.ParticipantComponent
                {
                    Individual = new ResourceReference($"Practitioner/{participantRef}")
                });
            }
        }

        var problemIds = row.Get<string>("PROBLEMID");
        if (!string.IsNullOrWhiteSpace(problemIds))
        {
            // Uses the same split rules as PARTICIPANTS, adding one diagnosis per problem id that
            // points to Condition/{id}.
            var problemRefs = problemIds
                .Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var problemRef in problemRefs)
            {
                encounter.Diagnosis.Add(new Encounter.DiagnosisComponent
                {
                    Condition = new ResourceReference($"Condition/{problemRef}")
                });
            }
        }

        var sensitiveDecision = _sensitiveChartPolicy.Apply(row, encounter);
        if (!sensitiveDecision.Include)
        {
            // An excluded row comes back as a success holding null, not as a failure, so exclusion
            // is not reported as an error.
            return Result<Encounter>.Success(null!);
        }

        if (sensitiveDecision.MetaSecurity is not null)
        {
            // Meta is created only when needed, and an existing security list is added to rather
            // than replaced.
            encounter.Meta ??= new Meta();
            encounter.Meta.Security.Add(sensitiveDecision.MetaSecurity);
        }

        return Result<Encounter>.Success(encounter);
    }
}
