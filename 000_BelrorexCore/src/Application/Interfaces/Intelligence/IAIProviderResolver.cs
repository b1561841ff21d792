namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Builds the client of the active AI provider from the configuration.</summary>
public interface IAIProviderResolver
{
    /// <summary>The active provider's client, or a failure when none is configured.</summary>
    Task<Result<IAIProviderClient>> CreateProviderAsync(CancellationToken cancellationToken = default);
}
