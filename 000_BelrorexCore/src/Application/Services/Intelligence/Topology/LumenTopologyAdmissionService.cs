using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;
using Belrorex.Core.Common.Types;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.Topology;

/// <summary>
/// Computes a topology admission verdict from facts the host gathers itself: the capability's
/// declaration (catalog), the caller's tier, the active provider and its capability test record
/// (AI configuration), the judge access policy for the request's data class, and the host's memory.
/// Any blocking reason refuses; a missing approval or high memory pressure on a local model defers;
/// otherwise the run is admitted in the background (when asked), bounded (a long estimate) or cooperative.
/// </summary>
public sealed class LumenTopologyAdmissionService : ILumenTopologyAdmissionService
{
    /// <summary>Provider id of Belrorex-hosted inference; that provider's topology is hosted.</summary>
    public const string HostedProviderId = "belrorex-hosted";

    /// <summary>Estimated wall time above which a cooperative run is bounded.</summary>
    public const int CooperativeWallTimeSeconds = 300;

    private readonly ILumenCapabilityCatalog _catalog;
    private readonly IAIConfigurationService _configuration;
    private readonly IJudgeAccessPolicy _judge;
    private readonly TimeProvider _time;

    public LumenTopologyAdmissionService(
        ILumenCapabilityCatalog catalog,
        IAIConfigurationService configuration,
        IJudgeAccessPolicy judge,
        TimeProvider? time = null)
    {
        _catalog = catalog;
        _configuration = configuration;
        _judge = judge;
        _time = time ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<Result<LumenTopologyVerdict>> EvaluateAsync(
        LumenTopologyAdmissionRequest request,
        SubscriptionTier tier,
        CancellationToken cancellationToken = default)
    {
        var capability = _catalog.GetCapabilities().FirstOrDefault(c => string.Equals(c.Id, request.CapabilityId, StringComparison.Ordinal));
        if (capability is null)
            return Result<LumenTopologyVerdict>.Failure(Error.Create("LUMEN_CAPABILITY_UNKNOWN",
                $"Capability '{request.CapabilityId}' is not declared by any product on this host."));

        var loaded = await _configuration.LoadConfigurationAsync(cancellationToken).ConfigureAwait(false);
        if (loaded.IsFailure)
            return Result<LumenTopologyVerdict>.Failure(loaded.Error);
        var config = loaded.Value;
        var evidence = Capture(config);

        var blocking = new List<LumenVerdictReason>();
        var deferring = new List<LumenVerdictReason>();

        if (!IsEntitled(capability.Entitlement, tier))
            blocking.Add(Reason(LumenVerdictReasonCode.NotEntitled,
                $"The {tier} tier does not include capability '{capability.Id}'.", "upgrade", "Upgrade the subscription"));
        if (capability.Product != request.Product)
            blocking.Add(Reason(LumenVerdictReasonCode.ProductMismatch,
                $"Capability '{capability.Id}' belongs to {capability.Product}, not {request.Product}.", "choose-capability", "Choose a capability of this product"));
        if (capability.DataClasses.Count > 0 && !capability.DataClasses.Contains(request.DataClass))
            blocking.Add(Reason(LumenVerdictReasonCode.DataClassNotAllowed,
                $"Capability '{capability.Id}' does not take {request.DataClass} data.", "choose-capability", "Choose a capability for this data"));
        if (!request.TransportAvailable)
            blocking.Add(Reason(LumenVerdictReasonCode.TransportUnavailable,
                "No transport to the provider is available.", "retry", "Retry when connected"));

        var requirements = capability.RequiredCapabilities;
        var needsModel = requirements.RequiredCapabilities.Count > 0;
        var settings = config.ActiveSettings;
        if (needsModel && !evidence.AiEnabled)
        {
            blocking.Add(Reason(LumenVerdictReasonCode.AiDisabled,
                "No AI provider is configured on this host.", "configure-provider", "Configure an AI provider", "/api/ai/config"));
        }
        else if (needsModel && settings is not null)
        {
            if (capability.AllowedLoci.Count > 0 && !capability.AllowedLoci.Contains(evidence.EffectiveTopology))
                blocking.Add(Reason(LumenVerdictReasonCode.TopologyNotAllowed,
                    $"Capability '{capability.Id}' does not run on the {evidence.EffectiveTopology} topology.", "switch-provider", "Switch to an allowed provider"));

            var access = _judge.Evaluate(new JudgeAccessContext
            {
                Mode = config.DeploymentMode,
                ProviderIsLocal = NetworkLocusResolver.Resolve(settings.Endpoint) == NetworkLocus.Loopback,
                // Redacted data carries no live content; every other class is live.
                ContentIsSynthetic = request.DataClass == LumenDataClass.Redacted,
                BaaOptIn = config.BaaOptIn,
                RequireOnDeviceForAnyContent = config.RequireOnDeviceForAnyContent,
                MaxEgressLocus = config.EffectiveMaxEgressLocus,
                ProviderLocus = settings.DeclaredLocus,
                ProviderId = config.ActiveProvider,
                Endpoint = settings.Endpoint,
                // About four characters a token.
                ContentLength = request.RequiredContextTokens * 4,
            });
            if (access.IsFailure)
                blocking.Add(Reason(new LumenVerdictReasonCode(access.Error.Code), access.Error.Message,
                    "review-egress-policy", "Review the AI egress policy"));

            var provider = evidence.Provider;
            if (provider.Source == LumenProviderEvidenceSource.None || provider.IsStale)
            {
                blocking.Add(Reason(LumenVerdictReasonCode.ProbeRequired,
                    $"Provider '{provider.ProviderId}' has no current capability test.", "run-capability-test", "Run the capability test", "/api/ai/config/probe"));
            }
            else
            {
                var missing = new List<string>();
                if (requirements.Chat && !provider.ChatCompletion) missing.Add("chat");
                if (requirements.StructuredOutput && !provider.StructuredOutput) missing.Add("structured output");
                if (requirements.ToolCalling && !provider.NativeToolCalling) missing.Add("tool calling");
                if (requirements.MultiStep && !provider.MultiStep) missing.Add("multi-step");
                if (missing.Count > 0)
                    blocking.Add(Reason(LumenVerdictReasonCode.ModelCapabilityMissing,
                        $"Provider '{provider.ProviderId}' lacks {string.Join(", ", missing)}.", "switch-provider", "Switch to a more capable model"));
            }

            var wanted = Math.Max(requirements.MinimumContextTokens, request.RequiredContextTokens + request.ReservedContextTokens);
            if (provider.ServedContextTokens is { } served && wanted > served)
                blocking.Add(Reason(LumenVerdictReasonCode.ContextTooSmall,
                    $"The run needs {wanted} context tokens; the model serves {served}.", "switch-provider", "Switch to a model with a larger context"));

            if (evidence.EffectiveTopology == LumenTopology.LocalModel && evidence.Resources.MemoryPressure == LumenResourcePressure.High)
                deferring.Add(Reason(LumenVerdictReasonCode.MemoryPressure,
                    "The host is short of memory for a local model.", "free-memory", "Close other programs and retry"));
        }

        if (capability.RequiresApproval && !request.ApprovalGranted)
            deferring.Add(Reason(LumenVerdictReasonCode.ApprovalRequired,
                $"Capability '{capability.Id}' runs only after approval.", "request-approval", "Approve the plan"));

        var band = blocking.Count > 0 ? LumenAdmissionBand.Refused
            : deferring.Count > 0 ? LumenAdmissionBand.Deferred
            : request.BackgroundRequested ? LumenAdmissionBand.Background
            : request.EstimatedWallTimeSeconds > CooperativeWallTimeSeconds ? LumenAdmissionBand.Bounded
            : LumenAdmissionBand.Cooperative;

        return Result<LumenTopologyVerdict>.Success(new LumenTopologyVerdict
        {
            CapabilityId = capability.Id,
            Admitted = band is LumenAdmissionBand.Cooperative or LumenAdmissionBand.Background or LumenAdmissionBand.Bounded,
            Band = band,
            Topology = evidence.EffectiveTopology,
            Reasons = [.. blocking, .. deferring],
            Evidence = evidence,
        });
    }

    /// <inheritdoc />
    public async Task<LumenHostEvidence> CaptureEvidenceAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await _configuration.LoadConfigurationAsync(cancellationToken).ConfigureAwait(false);
        return Capture(loaded.IsSuccess ? loaded.Value : new AIProviderConfiguration());
    }

    private LumenHostEvidence Capture(AIProviderConfiguration config)
    {
        var now = _time.GetUtcNow();
        var settings = config.ActiveSettings;
        var aiEnabled = !string.IsNullOrWhiteSpace(settings?.Endpoint);
        var resolved = NetworkLocusResolver.Resolve(settings?.Endpoint);
        var probe = settings?.CapabilityProbe;
        var stale = probe is not null && probe.IsStaleFor(settings!, now);

        return new LumenHostEvidence
        {
            ConfiguredTopology = TopologyOf(config.ActiveProvider, aiEnabled, settings?.DeclaredLocus ?? resolved),
            EffectiveTopology = TopologyOf(config.ActiveProvider, aiEnabled, resolved),
            AiEnabled = aiEnabled,
            CapturedAt = now,
            Resources = LumenHostResources.Capture(now),
            Provider = probe is null
                ? new LumenProviderEvidence
                {
                    ProviderId = config.ActiveProvider,
                    Model = settings?.Model,
                    Source = LumenProviderEvidenceSource.None,
                    MultiStepCanaryRequired = CapabilityProber.MultiStepRounds,
                    Detail = aiEnabled ? "No capability test has been run." : "No AI provider is configured.",
                }
                : new LumenProviderEvidence
                {
                    ProviderId = config.ActiveProvider,
                    Model = probe.Model,
                    Source = LumenProviderEvidenceSource.ServerProbe,
                    CompletionHealthy = probe.Grade != ProbeGrade.Unavailable,
                    ChatCompletion = probe.ChatCompletion,
                    StructuredOutput = probe.StructuredOutput,
                    NativeToolCalling = probe.NativeToolCalling,
                    MultiStep = probe.MultiStepCanaryRequired > 0 && probe.MultiStepCanaryPasses >= probe.MultiStepCanaryRequired,
                    MultiStepCanaryPasses = probe.MultiStepCanaryPasses,
                    MultiStepCanaryRequired = probe.MultiStepCanaryRequired,
                    TimeToFirstTokenMilliseconds = probe.TimeToFirstTokenMilliseconds,
                    SustainedTokensPerSecond = probe.TokensPerSecond,
                    ObservedAt = probe.ProbedAt,
                    StaleAfter = probe.ProbedAt + CapabilityProbeRecord.FreshFor,
                    IsStale = stale,
                    Detail = $"Capability test grade {probe.Grade.ToWireToken()}.",
                },
        };
    }

    private static LumenTopology TopologyOf(string providerId, bool aiEnabled, NetworkLocus locus) =>
        string.Equals(providerId, HostedProviderId, StringComparison.OrdinalIgnoreCase) ? LumenTopology.Hosted
        : aiEnabled && locus == NetworkLocus.Loopback ? LumenTopology.LocalModel
        : LumenTopology.LocalEngine;

    private static bool IsEntitled(LumenEntitlement entitlement, SubscriptionTier tier) => entitlement switch
    {
        LumenEntitlement.PlatformEnterprise => tier == SubscriptionTier.Enterprise,
        LumenEntitlement.ProductPaid => tier is not (SubscriptionTier.Free or SubscriptionTier.Community),
        _ => true,
    };

    private static LumenVerdictReason Reason(LumenVerdictReasonCode code, string message, string remedy, string label, string? target = null) =>
        new(code, message, new LumenVerdictRemedy(remedy, label, target));
}
