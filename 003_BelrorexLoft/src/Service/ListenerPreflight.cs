using System.Net;
using System.Net.Sockets;
using Belrorex.Core;
using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Service;

/// <summary>
/// Checks before the service starts that a listening source (<c>mllp</c>, <c>http</c>,
/// <c>tcp_direct</c>) can bind its port, so a port already taken is reported up front. Other
/// source types listen on nothing and pass.
/// </summary>
public sealed class ListenerPreflight : IListenerPreflight
{
    /// <inheritdoc />
    public Task<Result> CheckAsync(SourceDefinition source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();

        var type = source.Type.Replace('-', '_');
        if (type is not ("mllp" or "http" or "tcp_direct"))
            return Task.FromResult(Result.Success());

        if (source.Port is not { } port || port is <= 0 or > 65535)
        {
            return Task.FromResult(Result.Failure(Error.Validation(
                $"Source '{source.Name}' ({type}) needs a port between 1 and 65535.", source.Name)));
        }

        var listener = new TcpListener(IPAddress.Any, port);
        try
        {
            listener.Start();
            return Task.FromResult(Result.Success());
        }
        catch (SocketException ex)
        {
            return Task.FromResult(Result.Failure(Error.Create("LISTENER_PORT_UNAVAILABLE",
                $"Source '{source.Name}' cannot listen on port {port}: {ex.Message}", source.Name)));
        }
        finally
        {
            listener.Stop();
        }
    }
}
