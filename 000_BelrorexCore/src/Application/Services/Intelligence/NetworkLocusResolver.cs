using System.Net;
using System.Net.Sockets;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>Works out how far an endpoint is from this machine, from its host name or address.</summary>
public static class NetworkLocusResolver
{
    /// <summary>
    /// <see cref="NetworkLocus.Loopback"/> for <c>localhost</c> and loopback addresses,
    /// <see cref="NetworkLocus.Private"/> for private, link-local and unique-local addresses and
    /// <c>.local</c>/<c>.internal</c> names, <see cref="NetworkLocus.Public"/> for anything else,
    /// including an endpoint that cannot be parsed.
    /// </summary>
    public static NetworkLocus Resolve(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint) || !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            return NetworkLocus.Public;

        var host = uri.IdnHost.Trim('[', ']');
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            return NetworkLocus.Loopback;

        if (!IPAddress.TryParse(host, out var address))
        {
            return host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase) ||
                   !host.Contains('.')
                ? NetworkLocus.Private
                : NetworkLocus.Public;
        }

        if (IPAddress.IsLoopback(address))
            return NetworkLocus.Loopback;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            var isPrivate = b[0] == 10 ||
                            (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                            (b[0] == 192 && b[1] == 168) ||
                            (b[0] == 169 && b[1] == 254) ||
                            (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
            return isPrivate ? NetworkLocus.Private : NetworkLocus.Public;
        }

        return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal
            ? NetworkLocus.Private
            : NetworkLocus.Public;
    }
}
