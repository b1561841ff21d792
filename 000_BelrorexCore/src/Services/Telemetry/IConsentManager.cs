namespace Belrorex.Core.Services.Telemetry;

/// <summary>
/// Reads the user's telemetry consent.
/// </summary>
public interface IConsentManager
{
    /// <summary>True when the user has answered the consent question (rather than a default applying).</summary>
    Task<bool> HasExplicitConsentAsync();

    /// <summary>The level the user consented to; <see cref="TelemetryLevel.Off"/> without explicit consent.</summary>
    Task<TelemetryLevel> GetConsentedLevelAsync();
}
