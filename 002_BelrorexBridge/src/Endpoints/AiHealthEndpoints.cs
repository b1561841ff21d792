/*
 * Serves one aggregated AI health read: the GET handler makes a single call to the injected health
 * service, answers 400 when that call fails, and otherwise turns the report into the wire response
 * wrapped in an ApiResponse envelope. ToResponse does the translation section by section, turning
 * enums into lowercase string tokens, handing locus, probe grade and topology to their own
 * mappers, and leaving absent error records as null.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Api;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// <c>GET /v1/ai/health</c> — the aggregated AI health read. A single service
/// call; the route then only maps the report onto the stable wire DTO.
/// </summary>
public static class AiHealthEndpoints
{
    /// <summary>
    /// Returns the same group it was given so route registrations can chain; the handler below runs
    /// per request, with the health service resolved from dependency injection.
    /// </summary>
    public static RouteGroupBuilder MapAiHealthEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/ai/health", async (
            [FromServices] IAiHealthService healthService,
            CancellationToken cancellationToken) =>
        {
            var report = await healthService.GetAsync(cancellationToken);
            // Any failed report, whatever its cause, becomes a 400 with the code INVALID_REQUEST
            // and the error's message; report.Value is read only on the success path below.
            if (report.IsFailure)
            {
                return Results.BadRequest(ApiResponse<AiHealthResponse>.Fail("INVALID_REQUEST", report.Error.Message));
            }

            // The stable envelope is produced on both paths, so clients can always parse the body
            // as ApiResponse of AiHealthResponse.
            return Results.Ok(ApiResponse<AiHealthResponse>.Ok(ToResponse(report.Value)));
        })
        .Produces<ApiResponse<AiHealthResponse>>();

        return group;
    }

    private static AiHealthResponse ToResponse(AiHealthReport report)
    {
        // Held in a local so the Error section below can test it for null once and then copy its
        // fields.
        var policyError = report.Policy.Error;
        // The enum switches fall back by default: any daemon state other than Running or Stopped
        // is reported as "not-installed", and any source other than Bootstrapped or System becomes
        // null. Evidence is the enum member's name lowercased, so a member named Measured would go
        // out as "measured". A null probe grade stays null instead of being mapped. A null
        // LastProviderError likewise produces a null DTO rather than an empty one.
        return new AiHealthResponse
        {
            Daemon = new AiDaemonHealthDto
            {
                State = report.Daemon.State switch
                {
                    AiDaemonState.Running => "running",
                    AiDaemonState.Stopped => "stopped",
                    _ => "not-installed",
                },
                Version = report.Daemon.Version,
                Pid = report.Daemon.Pid,
                Source = report.Daemon.Source switch
                {
                    AiDaemonSource.Bootstrapped => "bootstrapped",
                    AiDaemonSource.System => "system",
                    _ => null,
                },
                Endpoint = report.Daemon.Endpoint,
            },
            Provider = new AiActiveProviderDto
            {
                Id = report.Provider.Id,
                Model = report.Provider.Model,
                Locus = NetworkLocusMapping.ToWireToken(report.Provider.Locus),
                LocusDeclared = report.Provider.LocusDeclared,
                TransportNote = report.Provider.TransportNote,
            },
            Capability = new AgentCapabilityDto
            {
                Capable = report.Capability.Capable,
                Degraded = report.Capability.Degraded,
                Reason = report.Capability.Reason,
                Evidence = report.Capability.Evidence.ToString().ToLowerInvariant(),
                ProbeRequired = report.Capability.ProbeRequired,
                ProbeGrade = report.Capability.ProbeGrade is { } grade
                    ? ProbeGradeMapping.ToWireToken(grade)
                    : null,
                ProbedAt = report.Capability.ProbedAt,
            },
            Egress = new AiEgressHealthDto
            {
                MaxLocus = NetworkLocusMapping.ToWireToken(report.EgressCeiling),
                ManagedByPolicy = report.EgressManagedByPolicy,
            },
            Policy = new AiPolicyHealthDto
            {
                Present = report.Policy.PolicyPresent,
                SourcePath = report.Policy.SourcePath,
                ContentHash = report.Policy.ContentHash,
                Invalid = report.Policy.IsInvalid,
                Error = policyError is null
                    ? null
                    : new AiPolicyErrorDto { FilePath = policyError.FilePath, Message = policyError.Message },
            },
            Topology = LumenTopologyEndpoints.ToEvidenceResponse(report.Topology),
            LastProviderError = report.LastProviderError is null
                ? null
                : new AiProviderErrorDto
                {
                    Provider = report.LastProviderError.Provider,
                    Message = report.LastProviderError.Message,
                    OccurredAt = report.LastProviderError.OccurredAt,
                },
            MeasuredTokensPerSecond = report.MeasuredTokensPerSecond,
        };
    }
}

/// <summary>
/// One observation of a recorded capability probe: grade, probed-at instant,
/// and whether the record is stale and must re-probe before reuse.
/// </summary>
public record CapabilityProbeStatusDto
{
    /// <summary>The discriminating grade token.</summary>
    public required string Grade { get; init; }

    /// <summary>The instant the probe recorded.</summary>
    public required DateTimeOffset ProbedAt { get; init; }

    /// <summary>True when the record no longer applies and must re-probe.</summary>
    public required bool Stale { get; init; }
}
