/*
 * Checks a datastore credential's connection string against the host and port that the target
 * guard resolves for a dependency, and only on a match returns that string, with the credential's
 * user added when absent, inside a BoundDatastoreConnection. Postgres strings go through Npgsql's
 * builder; every other provider goes through the SQL Server builder, whose DataSource is split
 * into host and port by hand. Both sides of each host comparison pass through NormalizeHost, so IP
 * literals and DNS names are compared in one canonical form. Parse errors from either builder end
 * in the same refusal as a mismatch.
 */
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
        // When no guard is supplied, a default DependencyTargetGuard is constructed.
        _targets = targets ?? new DependencyTargetGuard();
    }

    /// <summary>
    /// Binds the datastore credential to the declared target. The credential's secret is the
    /// provider's connection string; it is admitted only when it names the declared provider's
    /// single host and port, authenticates with an explicit password as the credential's user,
    /// and takes no alternate route (failover partner, named instance, host list) and no ambient
    /// authentication (integrated security, password file). Anything else is refused before any
    /// connection is attempted.
    /// </summary>
    public Result<BoundDatastoreConnection> Bind(LoftDependency dependency, DependencyCredential credential)
    {
        ArgumentNullException.ThrowIfNull(dependency);
        ArgumentNullException.ThrowIfNull(credential);

        // A dependency without a provider is refused before the target guard is consulted.
        if (dependency.Provider is not { } provider)
        {
            return Refused();
        }

        var declared = _targets.ResolveHostPort(dependency);
        if (declared.IsFailure)
        {
            // Guard failures keep their own error instead of the generic refusal.
            return Result<BoundDatastoreConnection>.Failure(declared.Error);
        }

        var address = declared.Value;
        var declaredHost = NormalizeHost(address.Host);
        try
        {
            if (provider == DatastoreProvider.Postgres)
            {
                var builder = new NpgsqlConnectionStringBuilder(credential.Secret);
                // Because && binds tighter than ||, the last clause refuses only when a username
                // is present and differs from the credential's user. A password must be present,
                // and Passfile and Integrated Security must be absent.
                if (NormalizeHost(builder.Host) != declaredHost || builder.Port != address.Port
                    || !HasValue(builder, "Password") || HasValue(builder, "Passfile")
                    || HasValue(builder, "Integrated Security")
                    || HasValue(builder, "Username") && !UserMatches(credential, builder.Username!))
                {
                    return Refused();
                }

                if (!HasValue(builder, "Username"))
                {
                    // The credential's user is filled in only when the string names none, so an
                    // explicit matching username is kept as written.
                    builder.Username = credential.UserName;
                }

                return Result<BoundDatastoreConnection>.Success(
                    new BoundDatastoreConnection(provider, address, builder.ConnectionString));
            }

            // Any provider other than Postgres is parsed as SQL Server here.
            var sql = new SqlConnectionStringBuilder(credential.Secret);
            var dataSource = sql.DataSource.Trim();
            if (dataSource.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
            {
                // Dropping the prefix lets "tcp:db1,1444" compare as host "db1" and port text
                // "1444".
                dataSource = dataSource[4..];
            }

            // The last comma separates host from port; with no comma, port stays at the SQL Server
            // default 1433.
            var comma = dataSource.LastIndexOf(',');
            var host = comma >= 0 ? dataSource[..comma] : dataSource;
            var port = 1433;
            // NumberStyles.None admits only digits, so "db1, 1444", "db1,+1444" and "db1,abc" are
            // all refused.
            if (comma >= 0 && !int.TryParse(dataSource[(comma + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                return Refused();
            }

            // A backslash marks a named instance. Any explicit Authentication mode, integrated
            // security or failover partner is refused, and so is a User ID that differs from a
            // non-null credential user.
            if (host.Contains('\\') || NormalizeHost(host) != declaredHost || port != address.Port
                || !HasValue(sql, "Password") || sql.IntegratedSecurity
                || HasValue(sql, "Failover Partner") || sql.Authentication != SqlAuthenticationMethod.NotSpecified
                || HasValue(sql, "User ID") && !UserMatches(credential, sql.UserID))
            {
                return Refused();
            }

            if (!HasValue(sql, "User ID"))
            {
                sql.UserID = credential.UserName;
            }

            return Result<BoundDatastoreConnection>.Success(
                new BoundDatastoreConnection(provider, address, sql.ConnectionString));
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or KeyNotFoundException)
        {
            return Refused();
        }
    }

    /// <summary>
    /// A null credential user accepts whatever user the string names.
    /// </summary>
    private static bool UserMatches(DependencyCredential credential, string user)
        => credential.UserName is null || credential.UserName == user;

    /// <summary>
    /// A key counts only when the builder reports it set and its value converts to non-empty text,
    /// so "Password=" with nothing after it counts as absent.
    /// </summary>
    private static bool HasValue(System.Data.Common.DbConnectionStringBuilder builder, string key)
        => builder.ShouldSerialize(key)
            && builder.TryGetValue(key, out var value)
            && !string.IsNullOrEmpty(Convert.ToString(value, CultureInfo.InvariantCulture));

    /// <summary>
    /// Brackets are stripped before IP parsing, so "[::1]" compares as "::1". DNS names lose a
    /// trailing dot and are lowercased, so "DB1.example." becomes "db1.example". Blank text,
    /// non-DNS names and names containing separator characters return null.
    /// </summary>
    private static string? NormalizeHost(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();
        if (value.StartsWith('[') && value.EndsWith(']')) value = value[1..^1];
        if (IPAddress.TryParse(value, out var address))
            return address.ToString().ToLowerInvariant();
        if (Uri.CheckHostName(value) != UriHostNameType.Dns
            || value.IndexOfAny(['/', '\\', ':', ',', ';', '@', '='] ) >= 0)
            return null;
        return value.TrimEnd('.').ToLowerInvariant();
    }

    /// <summary>
    /// Every refusal shares this one code and message, so the specific mismatch is not reported.
    /// </summary>
    private static Result<BoundDatastoreConnection> Refused()
        => Result<BoundDatastoreConnection>.Failure(Error.Create(
            "LOFT_DATASTORE_BINDING_REFUSED",
            "No connection was attempted. Declare the matching provider and one host/port, with an explicit password credential. Alternate routes, ambient authentication and mismatched bindings are not admitted."));
}
