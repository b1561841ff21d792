/*
 * Maps interface ids to groups and validation modes by reading the source list from the
 * configuration loader on every call, with no caching here. A source's effective interface id is
 * its InterfaceId when that is non-blank, otherwise its Name. Group names are trimmed, and a blank
 * group becomes "default". Matching ignores case, and the first matching source in configuration
 * order wins. If loading throws, every method sees an empty list: GroupFor returns "default",
 * ValidationModeFor and InterfacesInGroup return null, and Groups reports single-tenant.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// Resolves interface groups from YAML/Source configuration with no database access.
/// </summary>
public sealed class ConfiguredInterfaceGroupResolver : IInterfaceGroupResolver
{
    private readonly ISourceConfigurationLoader _loader;
    private readonly ILogger<ConfiguredInterfaceGroupResolver> _logger;

    public ConfiguredInterfaceGroupResolver(
        ISourceConfigurationLoader loader,
        ILogger<ConfiguredInterfaceGroupResolver> logger)
    {
        _loader = loader;
        _logger = logger;
    }

    public string GroupFor(string interfaceId)
    {
        foreach (var source in LoadSources())
        {
            var effectiveId = EffectiveInterfaceId(source);
            if (string.Equals(effectiveId, interfaceId, StringComparison.OrdinalIgnoreCase))
                return Normalize(source.Group);
        }

        return "default";
    }

    public string? ValidationModeFor(string interfaceId)
    {
        foreach (var source in LoadSources())
        {
            var effectiveId = EffectiveInterfaceId(source);
            if (string.Equals(effectiveId, interfaceId, StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(source.ValidationMode) ? "compatibility" : source.ValidationMode.ToLowerInvariant();
        }

        return null;
    }

    public IReadOnlyList<string>? InterfacesInGroup(string group)
    {
        var ids = LoadSources()
            .Where(s => string.Equals(Normalize(s.Group), group, StringComparison.OrdinalIgnoreCase))
            .Select(EffectiveInterfaceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Null, rather than an empty list, signals that no interface belongs to the group.
        return ids.Count > 0 ? ids : null;
    }

    public InterfaceGroupReport Groups()
    {
        var grouped = LoadSources()
            .Select(s => (Group: Normalize(s.Group), InterfaceId: EffectiveInterfaceId(s)))
            .Where(x => !string.IsNullOrWhiteSpace(x.InterfaceId))
            .GroupBy(x => x.Group, StringComparer.OrdinalIgnoreCase)
            .Select(g => new InterfaceGroupView(
                g.Key,
                g.Select(x => x.InterfaceId).Distinct(StringComparer.OrdinalIgnoreCase).ToList()))
            .OrderBy(g => g.Group, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Zero or one group counts as single-tenant, which includes the case where loading failed.
        return new InterfaceGroupReport(grouped, IsSingleTenant: grouped.Count <= 1);
    }

    private IReadOnlyList<SourceDefinition> LoadSources()
    {
        try
        {
            return _loader.Load().Sources;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Source configuration unavailable; treating the deployment as single-tenant");
            return Array.Empty<SourceDefinition>();
        }
    }

    private static string EffectiveInterfaceId(SourceDefinition source) =>
        !string.IsNullOrWhiteSpace(source.InterfaceId) ? source.InterfaceId! : source.Name;

    private static string Normalize(string group) =>
        string.IsNullOrWhiteSpace(group) ? "default" : group.Trim();
}
