namespace Belrorex.Bridge.Configuration;

/// <summary>
/// Options of the Bridge's Flock schema store; read once when the store is built.
/// </summary>
public sealed class FlockBridgeOptions
{
}
