using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Loft.Intelligence.Cloud;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Holds providers with optional channel names. Sending goes through dedup, then routing, then
/// scrubbing for off-device providers.
/// </summary>
public class AlertProviderRegistry : IAlertProviderRegistry
{
    private readonly ILogger<AlertProviderRegistry> _logger;
    private readonly IAlertDeduplicator? _deduplicator;
    private readonly IAlertEgressScrubber _egressScrubber;
    private readonly List<RegisteredProvider> _providers = new();
    private readonly object _lock = new();
    private AlertRoutingTable _routing = AlertRoutingTable.Global;

    public AlertProviderRegistry(
        ILogger<AlertProviderRegistry>? logger = null,
        IAlertDeduplicator? deduplicator = null,
        IAlertEgressScrubber? egressScrubber = null)
    {
        _logger = logger ?? NullLogger<AlertProviderRegistry>.Instance;
        _deduplicator = deduplicator;
        // A default scrubber is always built, so off-device providers get the scrubbed form even
        // when none is injected.
        _egressScrubber = egressScrubber ?? new AlertEgressScrubber(new ServerPhiValidator(NullLogger<ServerPhiValidator>.Instance));
    }

    public void Register(IAlertProvider provider)
    {
        Register(provider, channelName: null);
    }

    /// <summary>
    /// Registers a provider under a named destination from the instance manifest, so
    /// per-interface alert routing (<see cref="ApplyRouting"/>) can match Sources to it.
    /// </summary>
    public void Register(IAlertProvider provider, string? channelName)
    {
        ArgumentNullException.ThrowIfNull(provider);
        lock (_lock)
        {
            // Blank names are stored as null. Unnamed providers receive every alert whatever the
            // routing table says.
            _providers.Add(new RegisteredProvider(provider, string.IsNullOrWhiteSpace(channelName) ? null : channelName));
        }
    }

    /// <summary>
    /// Applies the operator's per-Source alert routing table. When this is
    /// <see cref="AlertRoutingTable.IsEmpty"/> (the default), every alert goes to every
    /// registered provider exactly as before, so single-instance installs notice nothing.
    /// </summary>
    public void ApplyRouting(AlertRoutingTable routing)
    {
        lock (_lock)
        {
            _routing = routing ?? AlertRoutingTable.Global;
        }
    }

    public IReadOnlyList<IAlertProvider> GetProviders()
    {
        lock (_lock)
        {
            // Returns a copy made under the lock, so callers can iterate without holding it.
            return _providers.Select(p => p.Provider).ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Resolves which providers a given alert would be delivered to under the current
    /// routing table. Exposed so diagnostics (and tests) can assert routing.
    /// </summary>
    public IReadOnlyList<IAlertProvider> GetProvidersFor(LoftAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);
        return ResolveRecipients(alert).Select(p => p.Provider).ToList().AsReadOnly();
    }

    public async Task SendAlertToAllAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        // Dedup runs before routing. A suppressed alert reaches no provider at all.
        if (_deduplicator is not null)
        {
            var shouldSend = await _deduplicator.ShouldSendAsync(alert, cancellationToken);
            if (!shouldSend)
            {
                _logger.LogDebug("Alert deduplicated: {Summary}", alert.Summary);
                return;
            }
        }

        await FanOutAsync(alert, cancellationToken);
    }

    public Task SendAlertToAllWithoutDeduplicationAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        return FanOutAsync(alert, cancellationToken);
    }

    private async Task FanOutAsync(LoftAlert alert, CancellationToken cancellationToken)
    {
        // Recipients are fixed once per alert, so providers registered mid-send do not receive it.
        var recipients = ResolveRecipients(alert);
        // Scrubbed lazily, at most once, and shared by all off-device recipients. It is never
        // built when every recipient is local.
        LoftAlert? scrubbed = null;
        foreach (var recipient in recipients)
        {
            // Each failure is logged and swallowed, cancellation included, so one broken channel
            // does not stop the others.
            try
            {
                // Off-device providers receive the scrubbed form.
                var outbound = recipient.Provider.SendsOffDevice
                    ? (scrubbed ??= _egressScrubber.ScrubForEgress(alert))
                    : alert;
                await recipient.Provider.SendAlertAsync(outbound, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Alert provider {Provider} failed to send alert", recipient.Provider.ProviderType);
            }
        }
    }

    private IReadOnlyList<RegisteredProvider> ResolveRecipients(LoftAlert alert)
    {
        List<RegisteredProvider> snapshot;
        AlertRoutingTable routing;
        // The list and the table are read under one lock so they match each other.
        lock (_lock)
        {
            snapshot = _providers.ToList();
            routing = _routing;
        }

        if (routing.IsEmpty)
        {
            return snapshot;
        }

        var allowed = routing.ChannelsFor(alert.InterfaceId);
        if (allowed is null)
        {
            // Unrouted Source: today's fan-out, unchanged.
            return snapshot;
        }

        // Unnamed providers always pass. With providers A (unnamed) and B ("ops"), a Source routed
        // to {"pager"} reaches only A.
        return snapshot
            .Where(p => p.ChannelName is null || allowed.Contains(p.ChannelName))
            .ToList();
    }

    private readonly record struct RegisteredProvider(IAlertProvider Provider, string? ChannelName);
}
