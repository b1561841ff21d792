namespace Belrorex.Flock.Core.Defs;

/// <summary>
/// A circuit-level protocol definition, as the Bridge's schema store keeps it by circuit id.
/// </summary>
public sealed class ProtocolDef
{
}
