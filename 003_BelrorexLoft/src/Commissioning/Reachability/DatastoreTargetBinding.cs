using System.Globalization;
using System.Net;
using Npgsql;
using Microsoft.Data.SqlClient;
using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Observes the exact PostgreSQL/Microsoft SQL Server target declared by
/// commissioning. This is not a datastore pool and every returned connection must
/// be owned and disposed by the caller.
/// </summary>
public sealed class DatastoreTargetBinding
{
    private readonly IDependencyTargetGuard _targets;

    public DatastoreTargetBinding(IDependencyTargetGuard? targets = null)
    {
        _targets = targets ?? new DependencyTargetGuard();
    }

    /// <summary>
    /// A credential without a user name matches any user.
    /// </summary>
    private static bool UserMatches(DependencyCredential credential, string user)
        => credential.UserName is null || credential.UserName == user;

    /// <summary>
    /// Only keys the builder would serialize with non-empty text count, so defaults and blanks read
    /// as absent.
    /// </summary>
    private static bool HasValue(System.Data.Common.DbConnectionStringBuilder builder, string key)
        => builder.ShouldSerialize(key)
            && builder.TryGetValue(key, out var value)
            && !string.IsNullOrEmpty(Convert.ToString(value, CultureInfo.InvariantCulture));

    private static string? NormalizeHost(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();
        // "[::1]" and "::1" both normalize to the same address.
        if (value.StartsWith('[') && value.EndsWith(']')) value = value[1..^1];
        if (IPAddress.TryParse(value, out var address))
            return address.ToString().ToLowerInvariant();
        // Anything but one plain DNS name, such as text carrying a port or a host list, yields
        // null.
        if (Uri.CheckHostName(value) != UriHostNameType.Dns
            || value.IndexOfAny(['/', '\\', ':', ',', ';', '@', '='] ) >= 0)
            return null;
        // "DB.Local." becomes "db.local".
        return value.TrimEnd('.').ToLowerInvariant();
    }

    private static Result<BoundDatastoreConnection> Refused()
        => Result<BoundDatastoreConnection>.Failure(Error.Create(
            "LOFT_DATASTORE_BINDING_REFUSED",
            "No connection was attempted. Declare the matching provider and one host/port, with an explicit password credential. Alternate routes, ambient authentication and mismatched bindings are not admitted."));
}
