using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>Attempts a TCP connection to a dependency's host and port.</summary>
public interface ITcpConnectivity
{
    /// <summary>
    /// Reports the outcome rather than throwing for an unreachable host.
    /// </summary>
    Task<TcpConnectOutcome> ConnectAsync(
        string host,
        int port,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);
}
