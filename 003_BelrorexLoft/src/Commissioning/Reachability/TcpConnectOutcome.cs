namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>Result of a single TCP connect attempt.</summary>
/// <param name="Connected">True when the handshake completed inside the timeout.</param>
/// <param name="ElapsedMs">How long the attempt took.</param>
/// <param name="Detail">Failure description; empty on success.</param>
public readonly record struct TcpConnectOutcome(bool Connected, int ElapsedMs, string Detail);
