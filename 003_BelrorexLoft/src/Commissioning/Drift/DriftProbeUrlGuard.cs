namespace Belrorex.Loft.Commissioning.Drift;

using System;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Refuses the targets a <see cref="IDriftProbe">probe</see> must never be aimed at.
///
/// Only <em>literal</em> addresses are constrained. A hostname is passed through unresolved.
/// </summary>
public static class DriftProbeUrlGuard
{
    /// <summary>The reason <paramref name="url"/> must not be fetched, or <c>null</c> when it passes.</summary>
    public static string? Refuse(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "the URL is empty";
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return "the URL is not absolute";
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return $"the scheme is {uri.Scheme}; a drift probe only speaks https";
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return "the URL carries credentials in its authority";
        }

        // Names under .localhost resolve locally by convention, so they are refused without a
        // lookup, just like a loopback IP.
        if (IsLoopbackName(uri.Host))
        {
            return $"{uri.Host} names the monitoring machine itself";
        }

        // Only hosts that parse as IP literals reach the range checks. A hostname that resolves to
        // a private address passes here.
        if (IPAddress.TryParse(uri.Host, out var address) && IsInternal(address))
        {
            return $"{uri.Host} is a loopback, private, or link-local address";
        }

        return null;
    }

    private static bool IsLoopbackName(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary><see cref="Refuse"/> as a flag, for callers that do not need the reason.</summary>
    public static bool IsAllowed(string? url) => Refuse(url) is null;

    /// <summary>
    /// Whether a fetch target is on the same host as the commissioned base URL. A redirect to any
    /// other host is refused rather than followed.
    /// </summary>
    public static bool IsSameHost(string? commissionedBaseUrl, string candidate)
    {
        // If either URL is unparseable the answer is "different host", so a bad redirect target is
        // refused rather than followed.
        if (!Uri.TryCreate(commissionedBaseUrl, UriKind.Absolute, out var commissioned)
            || !Uri.TryCreate(candidate, UriKind.Absolute, out var target))
        {
            return false;
        }

        // Only the host is compared. A redirect to a different port or scheme on the same host
        // counts as the same host.
        return string.Equals(commissioned.Host, target.Host, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsInternal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            return bytes[0] switch
            {
                10 => true,                                                     // 10/8 private
                127 => true,                                                    // 127/8 loopback
                169 when bytes[1] == 254 => true,                               // 169.254/16 link-local
                172 when bytes[1] is >= 16 and <= 31 => true,                   // 172.16/12 private
                192 when bytes[1] == 168 => true,                               // 192.168/16 private
                0 => true,                                                      // 0/8 "this network"
                _ => false,
            };
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal)
            {
                return true;
            }

            var bytes = address.GetAddressBytes();
            return (bytes[0] & 0xFE) == 0xFC; // fc00::/7 unique local
        }

        return false;
    }
}
