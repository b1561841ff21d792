/*
 * Keeps a vendor-keyed cache of crowd-sourced vendor profiles, which SyncProfilesAsync fills from
 * the intelligence API; the two lookup methods read only that cache. A sync sends the profile
 * versions already held, then overwrites the entry of each vendor in the reply. Vendors absent
 * from the reply keep their old profile, and an HTTP failure leaves the whole cache untouched.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Connects INetworkProfileConsumer to the intelligence API client.
/// Caches profiles locally, refreshes on sync.
/// </summary>
public class NetworkProfileConsumer : INetworkProfileConsumer
{
    private readonly IIntelligenceApiClient _apiClient;
    private readonly ILogger<NetworkProfileConsumer> _logger;
    /// <summary>
    /// Ordinal ignore-case keys, so "Acme" and "ACME" share one entry and lookups in
    /// GetProfileAsync ignore case as well.
    /// </summary>
    private readonly Dictionary<string, CrowdSourcedVendorProfile> _cache = new(StringComparer.OrdinalIgnoreCase);

    public NetworkProfileConsumer(IIntelligenceApiClient apiClient, ILogger<NetworkProfileConsumer> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    public async Task SyncProfilesAsync(CancellationToken ct = default)
    {
        try
        {
            // Null when the cache is empty, as on the first sync. Otherwise it maps each cached
            // vendor to its ProfileVersion, for example { "acme": 3 }, so the client can ask for
            // only newer profiles.
            var existingVersions = _cache.Count > 0
                ? _cache.ToDictionary(kv => kv.Key, kv => kv.Value.ProfileVersion)
                : null;

            var profiles = await _apiClient.GetProfilesAsync(existingVersions, ct);

            foreach (var profile in profiles)
            {
                // Indexer assignment adds or replaces, so a vendor returned twice ends with the
                // last profile in the list.
                _cache[profile.Vendor] = profile;
                _logger.LogInformation("Synced profile: {Vendor} v{Version} ({Count} installations)",
                    profile.Vendor, profile.ProfileVersion, profile.InstallationCount);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network unavailable for profile sync; using cached profiles");
        }
    }

    public Task<CrowdSourcedVendorProfile?> GetProfileAsync(string vendor, CancellationToken ct = default)
    {
        // An unknown vendor leaves profile null, which is returned as the answer rather than an
        // error.
        _cache.TryGetValue(vendor, out var profile);
        return Task.FromResult(profile);
    }

    public Task<IReadOnlyList<CrowdSourcedVendorProfile>> GetAvailableProfilesAsync(CancellationToken ct = default)
    {
        // Returns a copied list, so a later sync does not change a list a caller already holds.
        return Task.FromResult<IReadOnlyList<CrowdSourcedVendorProfile>>(_cache.Values.ToList());
    }
}
