namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Configuration for the inbound MLLP listener.
/// </summary>
/// <param name="Port">TCP port to listen on.</param>
/// <param name="MaxConnections">Maximum concurrent connections; further connections wait for a slot.</param>
/// <param name="InterfaceId">Interface id stamped on every received message.</param>
/// <param name="TlsCertificatePath">Optional certificate file; when set, connections are upgraded to TLS.</param>
public record MllpListenerOptions(
    int Port,
    int MaxConnections = 50,
    string InterfaceId = "mllp-default",
    string? TlsCertificatePath = null);
