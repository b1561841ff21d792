namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>The AI settings in force, with their revision, as one record a client can review and compare.</summary>
public interface IAIEffectiveSettingsService
{
    /// <summary>The effective settings, read fresh; fails when the AI configuration cannot be read.</summary>
    Task<Result<EffectiveAISettings>> ResolveAsync(CancellationToken cancellationToken = default);
}
