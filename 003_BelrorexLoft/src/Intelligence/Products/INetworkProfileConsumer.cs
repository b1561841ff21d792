using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Service for consuming crowd-sourced vendor profiles in both connected and local mode.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access without
/// external synchronization.
/// </remarks>
public interface INetworkProfileConsumer
{
    /// <summary>
    /// Syncs profiles from the network, respects consent levels.
    /// No-op when network sharing is disabled.
    /// </summary>
    Task SyncProfilesAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets a vendor profile by vendor name, falling back to cached/local data
    /// when the network is unreachable.
    /// </summary>
    /// <param name="vendor">The vendor name to look up.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<CrowdSourcedVendorProfile?> GetProfileAsync(string vendor, CancellationToken ct = default);

    /// <summary>
    /// Gets all cached vendor profiles available locally.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<CrowdSourcedVendorProfile>> GetAvailableProfilesAsync(CancellationToken ct = default);
}
