using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;
using Belrorex.Core.Application.Services.Intelligence.Topology;

namespace Belrorex.Bridge.Api;

/// <summary>
/// Read-only endpoint: a live-host topology admission verdict.
///
/// The verdict has no header or token for a caller to set. The tier is the
/// server-derived <see cref="IEffectiveTier"/>, so an unsubscribed caller is
/// told `entitled: false` and `admitted: false` rather than allowed to claim
/// `pro-managed`. A pinned capability the host cannot admit is a 4xx, never a
/// silent local substitution.
/// </summary>
public static class LumenTopologyEndpoints
{
    public static RouteGroupBuilder MapLumenTopologyEndpoints(this RouteGroupBuilder group)
    {
        // Only the 200 shape is declared. The 400 responses still carry ApiResponse.Fail with a
        // code and a message.
        group.MapPost(
                "/ai/topology/verdict",
                async (
                    LumenTopologyVerdictRequest request,
                    [FromServices] ILumenTopologyAdmissionService admission,
                    [FromServices] IEffectiveTier effectiveTier,
                    CancellationToken cancellationToken) =>
                {
                    // EstimatedWallTimeSeconds may be omitted, because a null does not match `is
                    // <= 0`. Only a present value of zero or less is rejected. Zero token counts
                    // are allowed.
                    if (string.IsNullOrWhiteSpace(request.CapabilityId)
                        || request.RequiredContextTokens < 0
                        || request.ReservedContextTokens < 0
                        || request.EstimatedWallTimeSeconds is <= 0)
                    {
                        return Results.BadRequest(ApiResponse<LumenTopologyVerdictResponse>.Fail(
                            "INVALID_REQUEST",
                            "capabilityId is required; token counts must be non-negative and estimatedWallTimeSeconds must be positive."));
                    }

                    // TryParse also accepts numeric strings such as "7" and comma-joined names,
                    // which can yield values with no named member. IsDefined rejects those, so
                    // only the listed names (in any letter case) get through. A null or empty
                    // string fails TryParse.
                    if (!Enum.TryParse<LumenProduct>(request.Product, true, out var product)
                        || !Enum.IsDefined(product)
                        || !Enum.TryParse<LumenDataClass>(request.DataClass, true, out var dataClass)
                        || !Enum.IsDefined(dataClass))
                    {
                        return Results.BadRequest(ApiResponse<LumenTopologyVerdictResponse>.Fail(
                            "INVALID_REQUEST",
                            "product must be shared/post/flock/loft/migrate and dataClass must be D0/D1/D2/D3."));
                    }

                    // The tier is resolved only after the request passes validation. It comes from
                    // the server, never from the request body.
                    var tier = await effectiveTier.ResolveAsync(cancellationToken);

                    // TransportAvailable is always true on this path, and the caller has no field
                    // that sets it.
                    var verdict = await admission.EvaluateAsync(
                        new LumenTopologyAdmissionRequest
                        {
                            CapabilityId = request.CapabilityId,
                            Product = product,
                            DataClass = dataClass,
                            RequiredContextTokens = request.RequiredContextTokens,
                            ReservedContextTokens = request.ReservedContextTokens,
                            EstimatedWallTimeSeconds = request.EstimatedWallTimeSeconds,
                            ApprovalGranted = request.ApprovalGranted,
                            BackgroundRequested = request.BackgroundRequested,
                            TransportAvailable = true
                        },
                        tier,
                        cancellationToken);

                    // A service failure is passed back as a 400 with the service's own code and
                    // message, not remapped here.
                    if (verdict.IsFailure)
                    {
                        // An unknown or model-less capability is a refusal the
                        // caller can act on, never a silently substituted model.
                        return Results.BadRequest(ApiResponse<LumenTopologyVerdictResponse>.Fail(
                            verdict.Error.Code, verdict.Error.Message));
                    }

                    return Results.Ok(ApiResponse<LumenTopologyVerdictResponse>.Ok(ToResponse(verdict.Value)));
                })
            .Produces<ApiResponse<LumenTopologyVerdictResponse>>(StatusCodes.Status200OK);

        return group;
    }

    /// <summary>
    /// ToArray materialises the reasons so the response holds a fixed list rather than a deferred
    /// query. Topology is sent as the enum member name with its casing kept, unlike the lowercased
    /// resource fields.
    /// </summary>
    internal static LumenTopologyVerdictResponse ToResponse(LumenTopologyVerdict verdict) => new()
    {
        SchemaVersion = verdict.SchemaVersion,
        CapabilityId = verdict.CapabilityId,
        Admitted = verdict.Admitted,
        Band = verdict.Band.ToWireToken(),
        Topology = verdict.Topology.ToString(),
        Reasons = verdict.Reasons
            .Select(reason => new LumenVerdictReasonResponse
            {
                Code = reason.Code.Value,
                Message = reason.Message,
                Remedy = new LumenVerdictRemedyResponse
                {
                    Code = reason.Remedy.Code,
                    Label = reason.Remedy.Label,
                    Target = reason.Remedy.Target
                }
            })
            .ToArray(),
        Evidence = ToEvidenceResponse(verdict.Evidence)
    };

    /// <summary>
    /// Pressure and acceleration values are sent as lowercased enum names. Renaming a member
    /// changes the wire token, for example a member named High is sent as "high".
    /// </summary>
    internal static LumenHostEvidenceResponse ToEvidenceResponse(LumenHostEvidence evidence) => new()
    {
        ConfiguredTopology = evidence.ConfiguredTopology.ToString(),
        EffectiveTopology = evidence.EffectiveTopology.ToString(),
        AiEnabled = evidence.AiEnabled,
        CapturedAt = evidence.CapturedAt,
        Provider = new LumenProviderEvidenceResponse
        {
            ProviderId = evidence.Provider.ProviderId,
            Model = evidence.Provider.Model,
            Source = EvidenceSource(evidence.Provider.Source),
            CompletionHealthy = evidence.Provider.CompletionHealthy,
            ChatCompletion = evidence.Provider.ChatCompletion,
            StructuredOutput = evidence.Provider.StructuredOutput,
            NativeToolCalling = evidence.Provider.NativeToolCalling,
            MultiStep = evidence.Provider.MultiStep,
            MultiStepCanaryPasses = evidence.Provider.MultiStepCanaryPasses,
            MultiStepCanaryRequired = evidence.Provider.MultiStepCanaryRequired,
            ServedContextTokens = evidence.Provider.ServedContextTokens,
            TimeToFirstTokenMilliseconds = evidence.Provider.TimeToFirstTokenMilliseconds,
            SustainedTokensPerSecond = evidence.Provider.SustainedTokensPerSecond,
            ObservedAt = evidence.Provider.ObservedAt,
            StaleAfter = evidence.Provider.StaleAfter,
            IsStale = evidence.Provider.IsStale,
            Detail = evidence.Provider.Detail
        },
        Resources = new LumenResourceEvidenceResponse
        {
            MemoryPressure = evidence.Resources.MemoryPressure.ToString().ToLowerInvariant(),
            TotalMemoryBytes = evidence.Resources.TotalMemoryBytes,
            AvailableMemoryBytes = evidence.Resources.AvailableMemoryBytes,
            ThermalPressure = evidence.Resources.ThermalPressure.ToString().ToLowerInvariant(),
            BatteryPolicy = BatteryToken(evidence.Resources.BatteryPolicy),
            HardwareAcceleration = evidence.Resources.HardwareAcceleration.ToString().ToLowerInvariant(),
            ObservedAt = evidence.Resources.ObservedAt,
            EvidenceSource = evidence.Resources.EvidenceSource
        }
    };

    /// <summary>
    /// ServerProbe is sent as "probe", not as its member name. Any member without a case here,
    /// including one added later, is reported as "none".
    /// </summary>
    private static string EvidenceSource(LumenProviderEvidenceSource source) => source switch
    {
        LumenProviderEvidenceSource.ProviderContract => "provider-contract",
        LumenProviderEvidenceSource.Catalog => "catalog",
        LumenProviderEvidenceSource.ServerProbe => "probe",
        _ => "none"
    };

    /// <summary>
    /// Charging is sent as "ac-power". Any unmatched member is reported as "unknown" rather than
    /// failing the response.
    /// </summary>
    private static string BatteryToken(LumenBatteryPolicy policy) => policy switch
    {
        LumenBatteryPolicy.Charging => "ac-power",
        LumenBatteryPolicy.Saver => "battery-saver",
        LumenBatteryPolicy.OnBattery => "battery",
        _ => "unknown"
    };
}

/// <summary>
/// The caller's wish, not its facts. Every fact — the tier, the host's
/// configured topology, whether the model is served, the measured context, and
/// whether the live host really reserved memory — is recomputed by the host, so
/// nothing a caller sends can mint `admitted: true`.
/// </summary>
public sealed record LumenTopologyVerdictRequest
{
    /// <summary>The capability being placed, e.g. "escalation" or "draft".</summary>
    public required string CapabilityId { get; init; }

    /// <summary>post | flock | loft | migrate | shared.</summary>
    public required string Product { get; init; }

    /// <summary>The sensitivity to police the host against.</summary>
    public required string DataClass { get; init; }

    /// <summary>
    /// An omitted value binds as 0, which is allowed. Negative values are rejected by the endpoint.
    /// </summary>
    public int RequiredContextTokens { get; init; }
    public int ReservedContextTokens { get; init; }
    /// <summary>
    /// Null means the caller gave no estimate. If a value is present, it must be at least 1.
    /// </summary>
    public int? EstimatedWallTimeSeconds { get; init; }
    public bool ApprovalGranted { get; init; }
    public bool BackgroundRequested { get; init; }
}

/// <summary>
/// The verdict. `band` and `admitted` are decisions; `evidence` mirrors the
/// host evidence the decision was computed from, so a refusal is explainable
/// and falsifiable rather than asserted.
/// </summary>
public sealed record LumenTopologyVerdictResponse
{
    /// <summary>The verdict's own wire-format version.</summary>
    public required string SchemaVersion { get; init; }

    public required string CapabilityId { get; init; }

    /// <summary>Tier entitlement AND resource-fit. False is a refusal, with a reason.</summary>
    public required bool Admitted { get; init; }

    /// <summary>cooperative | background | bounded | deferred | refused.</summary>
    public required string Band { get; init; }

    public required string Topology { get; init; }

    public required IReadOnlyList<LumenVerdictReasonResponse> Reasons { get; init; }

    public required LumenHostEvidenceResponse Evidence { get; init; }
}

public sealed record LumenVerdictReasonResponse
{
    public required string Code { get; init; }
    public required string Message { get; init; }
    public required LumenVerdictRemedyResponse Remedy { get; init; }
}

public sealed record LumenVerdictRemedyResponse
{
    public required string Code { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// Target is the only optional remedy field and may be null on the wire.
    /// </summary>
    public string? Target { get; init; }
}
