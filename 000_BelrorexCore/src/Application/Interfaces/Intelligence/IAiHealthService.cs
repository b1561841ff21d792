namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>The aggregated AI health read: daemon, provider, agent capability, egress, policy and topology.</summary>
public interface IAiHealthService
{
    /// <summary>The health as it stands now; fails when the AI configuration cannot be read.</summary>
    Task<Result<AiHealthReport>> GetAsync(CancellationToken cancellationToken = default);
}
