using Belrorex.Bridge.Services.LumenAdmin;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Interfaces.Intelligence.Runtime;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Bridge.Services.AiHealth;

/// <summary>
/// The aggregated AI health: the Ollama daemon, the active provider and its locus, the agent
/// capability verdict, the egress ceiling (the managed policy's <c>maxLocus</c> when it is narrower
/// than the configured one), the managed policy in force, the host topology evidence, the last
/// provider failure and the measured tokens per second of the last capability test.
/// </summary>
public sealed class AiHealthService : IAiHealthService
{
    private readonly IAIConfigurationService _configuration;
    private readonly IOllamaDaemonManager _daemon;
    private readonly ILumenTopologyAdmissionService _topology;
    private readonly LumenPolicySyncService _policy;
    private readonly AiProviderErrorJournal? _errors;
    private readonly TimeProvider _time;

    public AiHealthService(
        IAIConfigurationService configuration,
        IOllamaDaemonManager daemon,
        ILumenTopologyAdmissionService topology,
        LumenPolicySyncService policy,
        AiProviderErrorJournal? errors = null,
        TimeProvider? time = null)
    {
        _configuration = configuration;
        _daemon = daemon;
        _topology = topology;
        _policy = policy;
        _errors = errors;
        _time = time ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<Result<AiHealthReport>> GetAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await _configuration.LoadConfigurationAsync(cancellationToken);
        if (loaded.IsFailure)
            return Result<AiHealthReport>.Failure(loaded.Error);
        var config = loaded.Value;
        var settings = config.ActiveSettings;

        var policy = await _policy.GetAcceptedPolicyAsync(cancellationToken);
        var policyStatus = policy.IsFailure
            ? new AiPolicyStatus
            {
                PolicyPresent = false,
                SourcePath = _policy.StatePath,
                IsInvalid = true,
                Error = new AiPolicyError(_policy.StatePath, policy.Error.Message),
            }
            : new AiPolicyStatus
            {
                PolicyPresent = policy.Value is not null,
                SourcePath = policy.Value is null ? null : _policy.StatePath,
                ContentHash = policy.Value?.ContentHash,
                IsInvalid = false,
            };

        var ceiling = config.EffectiveMaxEgressLocus;
        var managed = false;
        if (policy is { IsSuccess: true, Value.MaxLocus: { } policyCeiling } && policyCeiling < ceiling)
        {
            ceiling = policyCeiling;
            managed = true;
        }

        return Result<AiHealthReport>.Success(new AiHealthReport
        {
            Daemon = await _daemon.GetStatusAsync(cancellationToken),
            Provider = new AiActiveProvider
            {
                Id = config.ActiveProvider,
                Model = settings?.Model,
                Locus = settings?.DeclaredLocus ?? NetworkLocusResolver.Resolve(settings?.Endpoint),
                LocusDeclared = settings?.DeclaredLocus is not null,
                TransportNote = settings is null ? null
                    : settings.DeclaredLocus is not null ? "declared in AI:Providers"
                    : "resolved from the endpoint address",
            },
            Capability = AgentCapability.Evaluate(config, _time.GetUtcNow()),
            EgressCeiling = ceiling,
            EgressManagedByPolicy = managed,
            Policy = policyStatus,
            Topology = await _topology.CaptureEvidenceAsync(cancellationToken),
            LastProviderError = _errors?.Last,
            MeasuredTokensPerSecond = settings?.CapabilityProbe?.TokensPerSecond,
        });
    }
}
