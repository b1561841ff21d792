using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Service for proactive pre-flight deviation detection. Compares a site's local
/// deviation patterns against crowd-sourced vendor profiles to predict which known
/// deviations are likely to appear on incoming messages before the site sees them.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access without
/// external synchronization.
/// </remarks>
public interface IProactiveDeviationAlerter
{
    /// <summary>
    /// Generates predictive deviation alerts by comparing local deviation patterns
    /// against the network vendor profile for the site's connected vendor.
    /// </summary>
    /// <param name="localVendor">The vendor the site is connected to.</param>
    /// <param name="localDeviations">Recent deviation fingerprints from the local site.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<ProactiveAlert>> CheckForProactiveAlertsAsync(
        string localVendor,
        IReadOnlyList<DeviationFingerprint> localDeviations,
        CancellationToken ct = default);

    /// <summary>
    /// Acknowledges a proactive alert so it is no longer re-surfaced.
    /// </summary>
    /// <param name="alertId">The identifier of the alert to acknowledge.</param>
    /// <param name="ct">Cancellation token.</param>
    Task AcknowledgeAlertAsync(string alertId, CancellationToken ct = default);
}
