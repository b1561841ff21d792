/*
 * Serves a network health summary from an in-memory copy that only RefreshAsync fills, pulling it
 * from the intelligence API client. Reads never go to the network. Until a refresh succeeds they
 * get a zeroed placeholder, and after that the last good summary.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

public class NetworkHealthProvider : INetworkHealthProvider
{
    private readonly IIntelligenceApiClient _apiClient;
    private readonly ILogger<NetworkHealthProvider> _logger;
    /// <summary>
    /// Stays null until a refresh returns a non-null summary. After that it is only ever replaced
    /// by a newer one, never reset.
    /// </summary>
    private NetworkHealthSummary? _cachedHealth;

    public NetworkHealthProvider(IIntelligenceApiClient apiClient, ILogger<NetworkHealthProvider> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    public Task<NetworkHealthSummary?> GetNetworkHealthAsync(CancellationToken ct = default)
    {
        if (_cachedHealth is not null)
            return Task.FromResult(_cachedHealth);

        // A new placeholder is built on each call. Its LastUpdated of DateTime.MinValue lets
        // callers tell that no refresh has succeeded yet.
        return Task.FromResult<NetworkHealthSummary?>(new NetworkHealthSummary
        {
            TotalInstallations = 0,
            VendorBreakdown = new Dictionary<string, int>(),
            ActiveImpactReports = 0,
            RecentDeviations = 0,
            LastUpdated = DateTime.MinValue
        });
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var health = await _apiClient.GetNetworkHealthAsync(ct);
            // A null reply is treated like a failed refresh: the earlier cache, if any, is kept.
            if (health is not null)
            {
                _cachedHealth = health;
                _logger.LogInformation(
                    "Network health refreshed: {Installations} installations, {Reports} active reports",
                    health.TotalInstallations, health.ActiveImpactReports);
            }
        }
        catch (HttpRequestException ex)
        {
            // Only HTTP failures are absorbed, leaving the cache as it was. Cancellation and other
            // exceptions reach the caller.
            _logger.LogWarning(ex, "Network unavailable for health refresh; serving cached data");
        }
    }
}
