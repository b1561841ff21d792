namespace Belrorex.Bridge.Endpoints;

using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Domain.Intelligence;

public static class AiCapabilityProbeEndpoints
{
    /// <summary>
    /// Maps POST /ai/config/probe onto the group and returns the same group so further mappings can
    /// be chained.
    /// </summary>
    public static RouteGroupBuilder MapAiCapabilityProbeEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/ai/config/probe", async (
            CapabilityProbeRequest request,
            [FromServices] ICapabilityProber prober,
            [FromServices] IAIConfigurationService aiConfig,
            [FromServices] IAIEffectiveSettingsService effectiveSettings,
            CancellationToken cancellationToken) =>
        {
            // A null or whitespace-only provider becomes empty and is rejected, and " Claude " is
            // treated as "claude".
            var provider = request.Provider?.Trim().ToLowerInvariant() ?? string.Empty;
            if (string.IsNullOrEmpty(provider))
                return Results.BadRequest(ApiResponse<CapabilityProbeResponse>.Fail("INVALID_REQUEST", "provider is required."));

            // Optional optimistic concurrency: if the caller supplied the Revision they
            // observed, compare it against a fresh read before probing or persisting.
            // Omitting it preserves last-write-wins.
            if (!string.IsNullOrWhiteSpace(request.ExpectedRevision))
            {
                // Only read when a revision was supplied, so callers that omit it skip this extra
                // read.
                var effective = await effectiveSettings.ResolveAsync(cancellationToken);
                if (effective.IsFailure)
                    return Results.BadRequest(ApiResponse<CapabilityProbeResponse>.Fail("INVALID_REQUEST", effective.Error.Message));

                // The comparison is ordinal, so revisions differing only in case still conflict.
                // The conflict carries the current settings, so the client can refresh without
                // another read.
                if (!string.Equals(request.ExpectedRevision, effective.Value.Revision, StringComparison.Ordinal))
                {
                    return Results.Conflict(ApiResponse<CapabilityProbeResponse>.Conflict(
                        "SETTINGS_REVISION_CONFLICT",
                        "Lumen settings changed before this capability test began. Refresh and review the provider again.",
                        effective.Value));
                }
            }

            // The probe runs only after the revision check passes, so a conflicting request never
            // probes.
            var outcome = await prober.ProbeAsync(provider, cancellationToken);
            // Every failure here and above returns 400 with INVALID_REQUEST; only a revision
            // mismatch returns 409.
            if (outcome.IsFailure)
                return Results.BadRequest(ApiResponse<CapabilityProbeResponse>.Fail("INVALID_REQUEST", outcome.Error.Message));

            // The configuration is loaded after the probe finishes, so the verdict sees the
            // configuration as it stands after probing. Loading it earlier could miss what the
            // probe recorded.
            var configResult = await aiConfig.LoadConfigurationAsync(cancellationToken);
            if (configResult.IsFailure)
                return Results.BadRequest(ApiResponse<CapabilityProbeResponse>.Fail("INVALID_REQUEST", configResult.Error.Message));

            var verdict = AgentCapability.Evaluate(configResult.Value);

            return Results.Ok(ApiResponse<CapabilityProbeResponse>.Ok(new CapabilityProbeResponse
            {
                Probe = new CapabilityProbeDto
                {
                    Grade = outcome.Value.Record.Grade.ToWireToken(),
                    ProbedAt = outcome.Value.Record.ProbedAt,
                    // Mask a private/loopback endpoint before it crosses the wire; the
                    // envelope never carries an API key at all.
                    Endpoint = EffectiveAISettingsService.MaskPrivateTarget(outcome.Value.Record.Endpoint) ?? string.Empty,
                    Model = outcome.Value.Record.Model,
                    Detail = outcome.Value.Detail,
                },
                // Re-evaluated against the configuration that was just persisted — the
                // single source of truth the UI reflects.
                AgentCapability = new AgentCapabilityDto
                {
                    Capable = verdict.Capable,
                    Degraded = verdict.Degraded,
                    Reason = verdict.Reason,
                    Evidence = verdict.Evidence.ToString().ToLowerInvariant(),
                    ProbeRequired = verdict.ProbeRequired,
                    ProbeGrade = verdict.ProbeGrade?.ToWireToken(),
                    ProbedAt = verdict.ProbedAt,
                },
            }));
        })
        .Produces<ApiResponse<CapabilityProbeResponse>>(StatusCodes.Status200OK);

        return group;
    }
}

/// <summary>
/// Runs the in-band agent capability test for a provider and returns the short lived
/// result (the <c>probe</c> sub-path of the <c>ai</c> configuration record), then
/// re-evaluates the agent capability verdict against the just-persisted configuration.
/// The envelope carries no credential.
/// </summary>
public record CapabilityProbeRequest
{
    /// <summary>Provider to probe: lumen | gpt | claude | own.</summary>
    public required string Provider { get; init; }

    /// <summary>
    /// Optional client-known effective revision. When supplied and stale, the probe
    /// is refused with <c>SETTINGS_REVISION_CONFLICT</c> so the UI can re-review the
    /// shared settings record before continuing.
    /// </summary>
    public string? ExpectedRevision { get; init; }
}

/// <summary>
/// Pairs the probe result with the verdict, so one response is enough to update both.
/// </summary>
public record CapabilityProbeResponse
{
    public required CapabilityProbeDto Probe { get; init; }
    public required AgentCapabilityDto AgentCapability { get; init; }
}

/// <summary>
/// Canonical tokens for the <c>probe</c> sub-path are the <c>ProbeGrade</c> wire tokens
/// (<c>native</c> | <c>prompted</c> | <c>unavailable</c>) — see
/// <c>ProbeGradeMapping</c>.
/// </summary>
public record CapabilityProbeDto
{
    public required string Grade { get; init; }
    public required DateTimeOffset ProbedAt { get; init; }
    /// <summary>
    /// Empty rather than null when masking yields null.
    /// </summary>
    public required string Endpoint { get; init; }
    public required string Model { get; init; }
    public string? Detail { get; init; }
}
