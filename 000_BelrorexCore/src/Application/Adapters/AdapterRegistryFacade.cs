using System.Collections.Concurrent;

namespace Belrorex.Core.Application.Adapters;

/// <summary>
/// The process-wide registry of adapters, by name (case-insensitive).
/// </summary>
public sealed class AdapterRegistryFacade
{
    private readonly ConcurrentDictionary<string, IAdapter> _adapters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds or replaces the adapter under its name.</summary>
    public void Register(IAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        _adapters[adapter.Name] = adapter;
    }

    /// <summary>Finds an adapter by name.</summary>
    public bool TryGet(string name, out IAdapter adapter) => _adapters.TryGetValue(name, out adapter!);

    /// <summary>The names of all registered adapters, sorted.</summary>
    public IReadOnlyList<string> Names => _adapters.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
}
