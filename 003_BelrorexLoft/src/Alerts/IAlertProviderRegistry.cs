/*
 * Contract for a registry of alert providers. A provider can be added with or without a channel
 * name. The registry applies a routing table, selects providers for one alert, and sends an alert
 * to all providers, with or without deduplication.
 */
using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Alerts;

public interface IAlertProviderRegistry
{
    void Register(IAlertProvider provider);
    void Register(IAlertProvider provider, string channelName);
    void ApplyRouting(AlertRoutingTable routing);
    IReadOnlyList<IAlertProvider> GetProviders();
    IReadOnlyList<IAlertProvider> GetProvidersFor(LoftAlert alert);
    Task SendAlertToAllAsync(LoftAlert alert, CancellationToken cancellationToken = default);
    Task SendAlertToAllWithoutDeduplicationAsync(LoftAlert alert, CancellationToken cancellationToken = default);
}
