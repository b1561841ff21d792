using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Belrorex.Bridge.Configuration;
using Belrorex.Flock.Core;
using Belrorex.Flock.Core.Defs;

namespace Belrorex.Bridge.Services;

/// <summary>
/// Manages circuit-level protocol definitions (ProtocolDef) and provides a listing snapshot.
/// </summary>
public sealed class SchemaStore : ISchemaStore
{
    /// <summary>
    /// Entity counts come from this store and are added into SchemaCount.
    /// </summary>
    private readonly IEntityStore _entityStore;
    private readonly FlockBridgeOptions _options;

    /// <summary>
    /// Ids compare ignoring case, so "Abc" and "abc" name the same circuit.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProtocolDef> _circuits =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// ListCircuits returns this list itself, not a copy, so callers see any later changes.
    /// </summary>
    private readonly List<ISchemaListing> _circuitListings = [];

    public SchemaStore(IEntityStore entityStore, IOptions<FlockBridgeOptions> options)
    {
        _entityStore = entityStore;
        // Options are read once at construction and kept for the store's lifetime.
        _options = options.Value;
    }

    /// <summary>
    /// Total number of loaded schemas (circuits + entities).
    /// </summary>
    public int SchemaCount => CircuitCount + _entityStore.Count;

    // ═══════════════════════════════════════════════════════════
    // Circuits
    // ═══════════════════════════════════════════════════════════

    public IReadOnlyList<ISchemaListing> ListCircuits() => _circuitListings;

    /// <summary>
    /// Returns null rather than throwing when no circuit has this id.
    /// </summary>
    public ProtocolDef? GetCircuit(string id) =>
        _circuits.TryGetValue(id, out var c) ? c : null;

    /// <summary>
    /// Number of circuits loaded.
    /// </summary>
    public int CircuitCount => _circuits.Count;

    // ═══════════════════════════════════════════════════════════
    // Backward-Compatible Aliases
    // ═══════════════════════════════════════════════════════════

    /// <summary>
    /// List all circuits. Backward-compatible alias for ListCircuits().
    /// </summary>
    public IReadOnlyList<ISchemaListing> List() => ListCircuits();

    /// <summary>
    /// Get circuit by ID. Backward-compatible alias for GetCircuit().
    /// </summary>
    public ProtocolDef? Get(string id) => GetCircuit(id);

    /// <summary>
    /// Circuit count accessor (backward compatible).
    /// </summary>
    public int Count => CircuitCount;
}
