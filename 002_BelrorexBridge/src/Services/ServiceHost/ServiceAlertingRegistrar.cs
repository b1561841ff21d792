using Belrorex.Loft.Alerts;
using Belrorex.Loft.Collection;
using Belrorex.Loft.Configuration;

namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>
/// Maps the service's declarative <c>loft.alerting.channels</c> entries onto the loft
/// <see cref="IAlertProviderRegistry"/>, so connection alerts actually reach an operator.
/// </summary>
public static class ServiceAlertingRegistrar
{
    /// <summary>
    /// Registers every channel declared under <c>loft.alerting.channels</c>, in declaration
    /// order.
    /// </summary>
    /// <remarks>
    /// Entries with an unrecognised type or no destination are skipped with a warning
    /// rather than aborting startup — a typo in one channel must not silence the others.
    /// </remarks>
    public static void RegisterChannels(
        IAlertProviderRegistry registry,
        ServiceAlertingConfig alerting,
        Func<HttpClient> httpClientFactory,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(alerting);

        // An index loop is used because the index supplies the fallback name. A skipped entry
        // still uses up its index, so later unnamed channels get the same "{Type}-{index}" names
        // that ApplySourceRouting computes.
        for (var i = 0; i < alerting.Channels.Count; i++)
        {
            var channel = alerting.Channels[i];
            var spec = ToSpec(channel);
            var provider = AlertProviderFactory.Create(spec, httpClientFactory);

            // A null provider is the factory's signal for an unknown type or a missing
            // destination. Skipping it keeps the remaining channels registering.
            if (provider is null)
            {
                logger.LogWarning(
                    "Skipping alert channel '{Type}': unknown type or missing destination",
                    channel.Type);
                continue;
            }

            var name = ResolveChannelName(channel, i);
            registry.Register(provider, name);
            logger.LogInformation(
                "Registered '{Type}' alert channel '{Name}' from service config",
                channel.Type, name);
        }
    }

    /// <summary>
    /// Applies per-source alert routing from the source definitions, warning when a source
    /// names a channel that was not declared (such an alert would go nowhere) or when
    /// routing is configured so partially that some sources still reach every channel.
    /// </summary>
    public static void ApplySourceRouting(
        IAlertProviderRegistry registry,
        ServiceAlertingConfig alerting,
        LoftSourceConfiguration sources,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(alerting);
        ArgumentNullException.ThrowIfNull(sources);

        // Names are compared ignoring case, so a source that routes to "Primary-Email" matches a
        // channel named "primary-email".
        var knownChannels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < alerting.Channels.Count; i++)
        {
            // Every declared channel is counted, including ones RegisterChannels skipped. A source
            // naming a channel that failed to build therefore gets no unknown-channel warning.
            knownChannels.Add(ResolveChannelName(alerting.Channels[i], i));
        }

        var routing = AlertRoutingTable.FromSources(
            sources.Sources,
            knownChannels,
            (sourceName, channelName) => logger.LogWarning(
                "Source '{Source}' routes alerts to channel '{Channel}', which is not a " +
                "configured alerting.channels name — that channel will not receive this " +
                "source's alerts",
                sourceName,
                channelName));

        // An empty table is still handed to the registry before the early return below.
        registry.ApplyRouting(routing);

        if (routing.IsEmpty)
        {
            return;
        }

        logger.LogInformation(
            "Per-source alert routing active for {Count} interface(s); unrouted sources " +
            "keep the service-global fan-out",
            routing.RoutedInterfaceCount);

        // A source counts as unrouted when AlertChannels is null or empty. Sources with blank
        // names are left out of the warning text.
        var unrouted = sources.Sources
            .Where(s => s.AlertChannels is not { Count: > 0 })
            .Select(s => s.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();

        if (unrouted.Count > 0)
        {
            logger.LogWarning(
                "Source(s) {Sources} declare no alert_channels, so their alerts still reach " +
                "every configured channel. Declare alert_channels on every source to confine " +
                "each one's alerts",
                string.Join(", ", unrouted));
        }
    }

    /// <summary>
    /// The fallback uses the zero-based declaration index. For example, an unnamed smtp channel
    /// declared second becomes "smtp-1".
    /// </summary>
    private static string ResolveChannelName(AlertChannelConfig channel, int index)
        => string.IsNullOrWhiteSpace(channel.Name) ? $"{channel.Type}-{index}" : channel.Name!;

    private static AlertChannelSpec ToSpec(AlertChannelConfig channel)
    {
        // A blank or whitespace-only To gives null. "a@x, b@x," gives ["a@x", "b@x"], because
        // empty entries are dropped and the rest are trimmed.
        return new AlertChannelSpec
        {
            Type = channel.Type,
            Url = channel.Url,
            RoutingKey = channel.RoutingKey,
            SmtpHost = channel.SmtpHost,
            SmtpPort = channel.SmtpPort,
            From = channel.From,
            // Accept a comma-separated recipient string from config.
            To = string.IsNullOrWhiteSpace(channel.To)
                ? null
                : channel.To.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Username = channel.Username,
            Password = channel.Password,
            UseTls = channel.UseTls,
        };
    }
}
