using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Configuration for HTTP listener interface.
/// </summary>
public record HttpListenerOptions(
    int Port,
    string InterfaceId = "http-default",
    string? TlsCertificatePath = null,
    string? Username = null,
    string? Password = null,
    int MaxConcurrent = 100,
    string? TlsCertificatePassword = null);
