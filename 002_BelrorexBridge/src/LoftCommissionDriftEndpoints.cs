/*
 * Publishes the drift status of loft commissionings through two read-only GET routes added to a
 * caller-supplied route group. Both handlers call ILoftDriftService.ListStatus synchronously and
 * shape each status with MapStatus, which flattens the commission, endpoint, ownership and
 * schedule and hands the latest run, if any, to MapRun. The per-commission route fetches the full
 * list and filters it in memory. A service failure is returned inside a 200 response with a Fail
 * payload, so clients must check the envelope rather than the status code.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Bridge;

public static class LoftCommissionDriftEndpoints
{
    public static RouteGroupBuilder MapLoftCommissionDriftEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet(
            "/loft/commissions/drift",
            IResult ([FromServices] ILoftDriftService drift) =>
            {
                var listed = drift.ListStatus();
                if (listed.IsFailure)
                {
                    // The failure is wrapped in Results.Ok, so the HTTP status stays 200 and only
                    // the envelope signals the error.
                    return Results.Ok(ApiResponse<IReadOnlyList<DriftStatusResponse>>.Fail(
                        listed.Error.Code, listed.Error.Message));
                }

                var statuses = listed.Value.Select(MapStatus).ToList();
                return Results.Ok(ApiResponse<IReadOnlyList<DriftStatusResponse>>.Ok(statuses));
            });

        group.MapGet(
            "/loft/commissions/{commissionId}/drift",
            IResult (string commissionId, [FromServices] ILoftDriftService drift) =>
            {
                // No single-item lookup is called here: the whole status list is fetched and
                // searched for the route's id.
                var listed = drift.ListStatus();
                if (listed.IsFailure)
                {
                    return Results.Ok(ApiResponse<DriftStatusResponse>.Fail(listed.Error.Code, listed.Error.Message));
                }

                // Ordinal comparison makes the match case-sensitive, so "ab" does not find a
                // commission stored as "AB". The first match wins if ids repeat.
                var entry = listed.Value.FirstOrDefault(item =>
                    string.Equals(item.Commission.CommissionId, commissionId, StringComparison.Ordinal));

                // Unlike a service failure, an unknown id gets a real 404 with a NOT_FOUND code.
                return entry is null
                    ? Results.NotFound(ApiResponse<DriftStatusResponse>.Fail(
                        "NOT_FOUND",
                        $"Commissioning '{commissionId}' not found."))
                    : Results.Ok(ApiResponse<DriftStatusResponse>.Ok(MapStatus(entry)));
            });

        return group;
    }

    /// <summary>
    /// Copies nested commission fields into one flat record and turns the endpoint environment and
    /// state enums into text. A null LastRun stays null, so MapRun only ever sees a recorded run.
    /// </summary>
    private static DriftStatusResponse MapStatus(LoftDriftStatus status) =>
        new()
        {
            CommissionId = status.Commission.CommissionId,
            EndpointLabel = status.Commission.Artifact.Endpoint.Label,
            EndpointEnvironment = status.Commission.Artifact.Endpoint.Environment.ToString(),
            State = status.Commission.State.ToString(),
            Owner = status.Commission.Ownership.Owner,
            Contact = status.Commission.Ownership.Contact,
            CheckIntervalMinutes = status.Commission.Artifact.Schedule.CheckIntervalMinutes,
            LastRun = status.LastRun is null ? null : MapRun(status.LastRun)
        };

    /// <summary>
    /// Flattens one run record, turning enums into text and copying alerts, their assertion
    /// citations and limits into new lists. When Sweep is null both baseline flags read false.
    /// Evidence fields are copied from each alert's Evidence without a null check.
    /// </summary>
    private static DriftRunResponse MapRun(MetadataDriftRunRecord run) =>
        new()
        {
            Outcome = run.Outcome.ToString(),
            AttemptedAtUtc = run.AttemptedAtUtc,
            ScheduleCode = run.ScheduleCode,
            ScheduleDetail = run.ScheduleDetail,
            NextEligibleAtUtc = run.NextEligibleAtUtc,
            BaselineEstablished = run.Sweep?.BaselineEstablished ?? false,
            BaselineAdvanced = run.Sweep?.BaselineAdvanced ?? false,
            BreakingCount = run.BreakingCount,
            BenignCount = run.BenignCount,
            Alerts = run.Alerts.Select(alert => new DriftAlertResponse
            {
                Family = alert.Family,
                Signal = alert.Signal,
                Classification = alert.Classification.ToString(),
                Severity = alert.Severity.ToString(),
                Summary = alert.Summary,
                Subject = alert.Subject,
                PriorValue = alert.PriorValue,
                CurrentValue = alert.CurrentValue,
                Owner = alert.Owner,
                Contact = alert.Contact,
                EscalationContact = alert.EscalationContact,
                DetectedAtUtc = alert.DetectedAtUtc,
                SuppressedRepeats = alert.SuppressedRepeats,
                Assertions = alert.Assertions.Select(citation => new DriftAssertionCitationResponse
                {
                    AssertionId = citation.AssertionId,
                    Kind = citation.Kind,
                    Description = citation.Description,
                    Severity = citation.Severity.ToString(),
                    CommissionedStatus = citation.CommissionedStatus.ToString()
                }).ToList(),
                EvidenceEnvelopeId = alert.Evidence.EnvelopeId,
                EvidenceEnvelopeSha256 = alert.Evidence.EnvelopeSha256,
                EvidenceCapturedAtUtc = alert.Evidence.EnvelopeCapturedAtUtc,
                BaselineObservedAtUtc = alert.Evidence.BaselineObservedAtUtc
            }).ToList(),
            Limits = run.Limits.Select(limit => new DriftLimitResponse
            {
                Code = limit.Code,
                Detail = limit.Detail,
                Family = limit.Family
            }).ToList()
        };
}
