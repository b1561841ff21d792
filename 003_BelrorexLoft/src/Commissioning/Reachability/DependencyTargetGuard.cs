using Belrorex.Core;
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// The one admission every dependency declaration and every probe target crosses. A target is
/// admitted only in its kind's shape: <c>host:port</c> (or <c>mllp://host:port</c>) for an MLLP
/// listener, <c>host[:port]</c> (or <c>sftp://host[:port]</c>, port 22 by default) for SFTP, an
/// absolute http(s) base without user info, query or fragment for a FHIR base, and
/// <c>host[:port]</c> with a declared provider for an engine datastore (5432 for PostgreSQL, 1433
/// for SQL Server by default). Secrets in a target or a credential key are refused, and no
/// refusal repeats the raw target.
/// </summary>
public sealed class DependencyTargetGuard : IDependencyTargetGuard
{
    public Result<LoftDependency> Validate(LoftDependency dependency)
    {
        ArgumentNullException.ThrowIfNull(dependency);

        if (!LoftCommissionIds.IsSafe(dependency.DependencyId))
        {
            return Refuse<LoftDependency>(LoftDependencyErrors.DependencyIdUnsafe,
                "The dependency id is not usable as a record name. Letters, digits, hyphen, underscore, and period only.");
        }

        var target = dependency.Target?.Trim();
        if (string.IsNullOrEmpty(target) || !Enum.IsDefined(dependency.Kind))
        {
            return Invalid<LoftDependency>(dependency.Kind);
        }

        if (EvidenceRedaction.ContainsCredentialMaterial(target) || target.Contains('@'))
        {
            return Refuse<LoftDependency>(LoftDependencyErrors.DependencyTargetSecretDetected,
                "The dependency target carries credential material. Declare the address only and bind the credential by its secure-store key.");
        }

        if (dependency.CredentialKey is { Length: > 0 } key && EvidenceRedaction.ContainsCredentialMaterial(key))
        {
            return Refuse<LoftDependency>(LoftDependencyErrors.DependencyCredentialSecretDetected,
                "The credential key looks like credential material. Supply the secure-store lookup handle, not the secret it holds.");
        }

        var admitted = dependency with { Target = target };
        return Parse(admitted).IsSuccess
            ? Result<LoftDependency>.Success(admitted)
            : Invalid<LoftDependency>(dependency.Kind);
    }

    public Result<DependencyHostPort> ResolveHostPort(LoftDependency dependency)
    {
        var validated = Validate(dependency);
        return validated.IsFailure
            ? Result<DependencyHostPort>.Failure(validated.Error)
            : Parse(validated.Value);
    }

    private static Result<DependencyHostPort> Parse(LoftDependency dependency)
    {
        var target = dependency.Target;
        switch (dependency.Kind)
        {
            case LoftDependencyKind.MllpListener:
                return HostPort(StripScheme(target, "mllp"), defaultPort: null, dependency.Kind);

            case LoftDependencyKind.Sftp:
                return HostPort(StripScheme(target, "sftp"), defaultPort: 22, dependency.Kind);

            case LoftDependencyKind.EngineDatastore:
                if (dependency.Provider is not { } provider || !Enum.IsDefined(provider))
                {
                    return Invalid<DependencyHostPort>(dependency.Kind);
                }

                return HostPort(target, provider == DatastoreProvider.SqlServer ? 1433 : 5432, dependency.Kind);

            case LoftDependencyKind.FhirBase:
                if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) ||
                    uri.Scheme is not ("http" or "https") ||
                    uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
                    uri.HostNameType == UriHostNameType.Unknown)
                {
                    return Invalid<DependencyHostPort>(dependency.Kind);
                }

                return Result<DependencyHostPort>.Success(new DependencyHostPort(uri.IdnHost, uri.Port));

            default:
                return Invalid<DependencyHostPort>(dependency.Kind);
        }
    }

    private static string? StripScheme(string target, string scheme)
    {
        var prefix = scheme + "://";
        if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return target;
        }

        // Only an authority may follow the scheme; a path, query or fragment is not an address.
        var authority = target[prefix.Length..];
        return authority.TrimEnd('/').IndexOfAny(['/', '?', '#']) >= 0 ? null : authority.TrimEnd('/');
    }

    private static Result<DependencyHostPort> HostPort(string? authority, int? defaultPort, LoftDependencyKind kind)
    {
        if (string.IsNullOrEmpty(authority) || authority.IndexOfAny(['/', '\\', '?', '#', ',', ';', '=', ' ']) >= 0 ||
            !Uri.TryCreate("tcp://" + authority, UriKind.Absolute, out var uri) ||
            uri.HostNameType == UriHostNameType.Unknown || uri.Host.Length == 0)
        {
            return Invalid<DependencyHostPort>(kind);
        }

        // Uri reports -1 when the authority names no port.
        var port = uri.Port > 0 ? uri.Port : defaultPort;
        if (port is not (>= 1 and <= 65535))
        {
            return Invalid<DependencyHostPort>(kind);
        }

        return Result<DependencyHostPort>.Success(new DependencyHostPort(uri.IdnHost, port.Value));
    }

    private static Result<T> Invalid<T>(LoftDependencyKind kind) =>
        Refuse<T>(LoftDependencyErrors.DependencyTargetInvalid, $"The {kind} dependency target is not in an admitted shape.");

    private static Result<T> Refuse<T>(string code, string message) =>
        Result<T>.Failure(Error.Create(code, message));
}
