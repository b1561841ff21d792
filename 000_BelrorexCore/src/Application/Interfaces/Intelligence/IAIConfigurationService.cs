using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Loads and stores the AI configuration of the deployment.</summary>
public interface IAIConfigurationService
{
    /// <summary>The configuration in force, read fresh on each call.</summary>
    Task<Result<AIProviderConfiguration>> LoadConfigurationAsync(CancellationToken cancellationToken = default);

    /// <summary>Stores the hosted model key, workspace scope and the administrator's authorization of verified projections.</summary>
    Task<Result> SetVerifiedProjectionAuthorizationAsync(
        string model,
        string workspaceId,
        bool authorized,
        CancellationToken cancellationToken = default);

    /// <summary>Stores the result of a capability test of <paramref name="providerId"/>; later loads carry it on that provider's settings.</summary>
    Task<Result> SaveCapabilityProbeAsync(
        string providerId,
        CapabilityProbeRecord record,
        CancellationToken cancellationToken = default);
}
