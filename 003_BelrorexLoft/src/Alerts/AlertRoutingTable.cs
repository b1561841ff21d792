using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Routes each alert to the provider subset(s) for its originating Source, from
/// <c>alert_channels:</c> under that source.
///
/// DEFAULT SAFETY (the load-bearing part of this type): a Source that declares nothing —
/// or an alert whose Source is unknown — falls back to EVERY registered provider, i.e. the
/// pre-routing behaviour. A typo therefore under-routes visibly rather than silently going
/// dark, and a manifest that never mentions alerts is byte-for-byte today's fan-out.
/// </summary>
public sealed class AlertRoutingTable
{
    /// <summary>
    /// Shared empty table. IsEmpty is true, so every alert fans out to all providers.
    /// </summary>
    public static AlertRoutingTable Global { get; } = new(
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase));

    private readonly IReadOnlyDictionary<string, IReadOnlySet<string>> _byInterfaceId;

    private AlertRoutingTable(IReadOnlyDictionary<string, IReadOnlySet<string>> byInterfaceId)
    {
        _byInterfaceId = byInterfaceId;
    }

    public bool IsEmpty => _byInterfaceId.Count == 0;

    public int RoutedInterfaceCount => _byInterfaceId.Count;

    /// <summary>
    /// Channel names the Source is routed to, or <c>null</c> when the Source is unrouted
    /// and the caller must use the global fan-out unchanged.
    /// </summary>
    public IReadOnlySet<string>? ChannelsFor(string? interfaceId)
    {
        if (string.IsNullOrWhiteSpace(interfaceId))
        {
            return null;
        }

        // Keys compare case-insensitively, so "ADT1" finds a Source declared as "adt1".
        return _byInterfaceId.TryGetValue(interfaceId, out var channels) ? channels : null;
    }

    /// <summary>
    /// Builds the routing table from the instance sources. Channel names the operator
    /// typed but the manifest never declared are skipped (and reported) rather than
    /// inventing providers.
    /// </summary>
    public static AlertRoutingTable FromSources(
        IEnumerable<SourceDefinition> sources,
        IReadOnlySet<string> knownChannels,
        Action<string, string>? onUnknownChannel = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(knownChannels);

        var map = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            // Sources without channels or an InterfaceId get no entry and keep the global fan-out.
            if (source.AlertChannels is not { Count: > 0 } || string.IsNullOrWhiteSpace(source.InterfaceId))
            {
                continue;
            }

            var resolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var channel in source.AlertChannels)
            {
                if (string.IsNullOrWhiteSpace(channel))
                {
                    continue;
                }

                // Matching uses knownChannels' own comparer, not this method's case-insensitive
                // one.
                if (knownChannels.Contains(channel))
                {
                    resolved.Add(channel);
                    continue;
                }

                onUnknownChannel?.Invoke(source.Name, channel);
            }

            // A Source whose channels were all unknown still gets an empty set. Its alerts then
            // reach only unnamed providers, not the fan-out. A repeated InterfaceId keeps the last
            // source.
            map[source.InterfaceId!] = resolved;
        }

        // Returning Global keeps IsEmpty true when nothing was routed.
        return map.Count == 0 ? Global : new AlertRoutingTable(map);
    }
}
