using Belrorex.Flock.Core.Defs;

namespace Belrorex.Bridge.Services;

/// <summary>
/// Circuit-level protocol definitions (ProtocolDef) and a listing snapshot of them.
/// </summary>
public interface ISchemaStore
{
    /// <summary>Total number of loaded schemas (circuits + entities).</summary>
    int SchemaCount { get; }

    /// <summary>Number of circuits loaded.</summary>
    int CircuitCount { get; }

    /// <summary>Circuit count (backward-compatible alias of <see cref="CircuitCount"/>).</summary>
    int Count { get; }

    /// <summary>Lists all circuits.</summary>
    IReadOnlyList<ISchemaListing> ListCircuits();

    /// <summary>The circuit with this id (ignoring case), or null.</summary>
    ProtocolDef? GetCircuit(string id);

    /// <summary>Lists all circuits (backward-compatible alias of <see cref="ListCircuits"/>).</summary>
    IReadOnlyList<ISchemaListing> List();

    /// <summary>The circuit with this id (backward-compatible alias of <see cref="GetCircuit"/>).</summary>
    ProtocolDef? Get(string id);
}
