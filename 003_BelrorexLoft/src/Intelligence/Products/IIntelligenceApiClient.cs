using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Thin wrapper over the community intelligence service's profile and
/// network-health endpoints, consumed by
/// <see cref="INetworkProfileConsumer"/> and
/// <see cref="INetworkHealthProvider"/>.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access
/// without external synchronization.
/// </remarks>
public interface IIntelligenceApiClient
{
    /// <summary>
    /// Fetches available vendor profiles, filtered by the caller's known cached
    /// versions so only profiles with newer versions are returned.
    /// </summary>
    /// <param name="knownVersions">
    /// Map keyed by <see cref="CrowdSourcedVendorProfile.NetworkVendorKey"/> to
    /// the cached profile version the caller already holds. Null or empty returns
    /// every published profile regardless of version.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<CrowdSourcedVendorProfile>> GetProfilesAsync(
        Dictionary<string, int>? knownVersions = null,
        CancellationToken ct = default);

    /// <summary>Fetches the latest cross-network health summary.</summary>
    /// <param name="ct">Cancellation token.</param>
    Task<NetworkHealthSummary> GetNetworkHealthAsync(CancellationToken ct = default);
}
