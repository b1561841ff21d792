namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Configuration for the direct TCP framed IPC source.
/// </summary>
/// <param name="Port">Port to bind.</param>
/// <param name="Framing">Framing mode (LengthPrefixed or LineDelimited).</param>
/// <param name="InterfaceId">Interface ID for attribution.</param>
/// <param name="MaxConcurrentConnections">Maximum concurrent connections (default 10).</param>
/// <param name="PreSharedKey">Optional pre-shared key for authentication.</param>
/// <param name="MaxFrameBytes">Maximum frame size in bytes (default 16MB).</param>
public sealed record TcpDirectSourceOptions(
    int Port,
    TcpFramingMode Framing,
    string InterfaceId = "tcp-direct-default",
    int MaxConcurrentConnections = 10,
    string? PreSharedKey = null,
    int MaxFrameBytes = 16 * 1024 * 1024);
