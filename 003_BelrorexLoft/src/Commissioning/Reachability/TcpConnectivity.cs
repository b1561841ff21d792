using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Opens one TCP connection to a host and port and closes it at once; nothing is sent. A
/// refusal, a name that does not resolve or a timeout is reported as not connected.
/// </summary>
public sealed class TcpConnectivity : ITcpConnectivity
{
    private readonly ILogger<TcpConnectivity>? _logger;

    public TcpConnectivity(ILogger<TcpConnectivity>? logger = null)
    {
        _logger = logger;
    }

    public async Task<TcpConnectOutcome> ConnectAsync(
        string host,
        int port,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        using var client = new TcpClient();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linked.CancelAfter(timeout);
        try
        {
            await client.ConnectAsync(host, port, linked.Token).ConfigureAwait(false);
            return new TcpConnectOutcome(true, (int)stopwatch.ElapsedMilliseconds, string.Empty);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed(stopwatch, $"No connection was accepted within {timeout.TotalSeconds:0.#} seconds.");
        }
        catch (SocketException exception)
        {
            return Failed(stopwatch, $"The connection failed: {exception.SocketErrorCode}.");
        }
    }

    private TcpConnectOutcome Failed(Stopwatch stopwatch, string detail)
    {
        _logger?.LogDebug("TCP reachability attempt failed: {Detail}", detail);
        return new TcpConnectOutcome(false, (int)stopwatch.ElapsedMilliseconds, detail);
    }
}
