using System.Net;
using System.Net.Sockets;

namespace Belrorex.Bridge.Configuration;

/// <summary>
/// Resolves the bridge's listen URL. An explicit port uses <c>http://+:PORT</c> (LAN-reachable).
/// The desktop apps pass their allocated <c>BELROREX_BRIDGE_PORT</c> (or the
/// <c>ASPNETCORE_URLS=http://127.0.0.1:PORT</c> form) so several apps don't collide on 5000;
/// otherwise the bridge binds loopback only unless listening on all interfaces is opted into.
/// </summary>
public static class BridgeListenUrl
{
    /// <summary>
    /// Preferred bridge port, matching the Belrorex-Fishbowl desktop shell
    /// (<c>belrorex-fishbowl/.../BridgeRuntime.cs</c>) — keep the two constants in sync.
    /// </summary>
    public const string DefaultPort = "5000";

    public const string SidecarPortEnvironmentVariable = "BELROREX_BRIDGE_PORT";

    public static string Build(
        string portEnvironmentVariable,
        bool listenAllOptIn,
        string? developmentAspNetUrls = null,
        string? sidecarPortEnvironmentVariable = null)
    {
        // Precedence: explicit port, then sidecar port, then the first ASPNETCORE_URLS entry, then
        // the 5000 default.
        if (string.IsNullOrWhiteSpace(portEnvironmentVariable))
        {
            if (!string.IsNullOrWhiteSpace(sidecarPortEnvironmentVariable))
            {
                // Non-numeric or out-of-range values throw. 0 is rejected because it would mean
                // any OS-chosen port.
                if (!ushort.TryParse(sidecarPortEnvironmentVariable, out var sidecarPort) || sidecarPort == 0)
                {
                    throw new ArgumentException(
                        $"{SidecarPortEnvironmentVariable} must be a TCP port between 1 and 65535.",
                        nameof(sidecarPortEnvironmentVariable));
                }

                return $"http://127.0.0.1:{sidecarPort}";
            }

            // ASPNETCORE_URLS was already set to loopback by the discovery launcher; preserve its
            // per-launch dynamic port instead of overriding it with the Fishbowl/Tauri fallback.
            if (!string.IsNullOrWhiteSpace(developmentAspNetUrls))
            {
                return developmentAspNetUrls.Split(';')[0].Trim();
            }

            var host = listenAllOptIn ? "+" : "127.0.0.1";
            return "http://" + host + ":" + DefaultPort;
        }
        // An explicit port always binds every interface through "+", whatever listenAllOptIn says.
        return $"http://+:{portEnvironmentVariable.Trim()}";
    }

    /// <summary>
    /// Keep the app-owned launcher out of the firewall path for a normal loopback
    /// default. If its candidate is already in use, let the OS allocate a real free
    /// port; explicit opt-ins and non-loopback URLs are intentionally untouched.
    /// </summary>
    public static string ChooseAvailableLoopbackUrl(string requestedUrl)
    {
        // Wildcard "+" hosts and unparsable URLs are not loopback, so they are returned unchanged.
        if (!Uri.TryCreate(requestedUrl, UriKind.Absolute, out var requested)
            || !requested.IsLoopback
            || requested.Port is <= 0 or > 65535)
        {
            return requestedUrl;
        }

        if (CanBind(requested.Port))
        {
            return $"http://127.0.0.1:{requested.Port}";
        }

        // Port 0 makes the OS pick a free port. The listener is disposed on return, which releases
        // the port for the real server.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var selectedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        return $"http://127.0.0.1:{selectedPort}";
    }

    private static bool CanBind(int port)
    {
        try
        {
            using var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
