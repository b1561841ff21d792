using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Service for surfacing community network health to operational tools
/// (Prism dashboard, Beacon sales reports) in both connected and local/air-gapped modes.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access without
/// external synchronization.
/// </remarks>
public interface INetworkHealthProvider
{
    /// <summary>
    /// Gets the current network health summary. Falls back to the cached last
    /// received summary when the API is unreachable.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    Task<NetworkHealthSummary> GetNetworkHealthAsync(CancellationToken ct = default);

    /// <summary>
    /// Refreshes the cached summary from the API and persists it for offline reads.
    /// No-op when network sharing is disabled or the API is unreachable.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    Task RefreshAsync(CancellationToken ct = default);
}
