using Belrorex.Core.Common.Types;
using Belrorex.Loft.Intelligence.Models;

namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// Manages telemetry collection consent state.
/// </summary>
public interface ITelemetryConsentManager
{
    /// <summary>Gets the currently persisted consent state from local storage.</summary>
    Task<ConsentState> GetConsentStateAsync();

    /// <summary>Persists a new consent state to local storage.</summary>
    Task SaveConsentStateAsync(ConsentState state);

    /// <summary>Whether collection of a specific telemetry type is allowed by current consent.</summary>
    Task<bool> IsCollectionAllowedAsync(TelemetryType type);

    /// <summary>Returns the default consent state for a given subscription tier.</summary>
    ConsentState GetDefaultConsent(string subscriptionTier);

    /// <summary>Returns the default consent state for a given subscription tier.</summary>
    ConsentState GetDefaultConsent(SubscriptionTier tier);
}
