using System;
using System.Threading;
using System.Threading.Tasks;
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// What the secure store made of a credential handle.
/// </summary>
/// <param name="Resolved">True when the handle resolved to a usable credential.</param>
/// <param name="Authorization">
/// The HTTP <c>Authorization</c> header value to present, or null when the commissioned
/// scheme authenticates some other way or is open. Null is never "unresolved" — that is
/// <paramref name="Resolved"/> false, distinct from an endpoint that is simply open.
/// </param>
/// <param name="FailureDetail">
/// Why no usable credential was produced, recorded verbatim as the probe's detail.
/// </param>
public sealed record ProbeCredentialResolution(
    bool Resolved,
    string? Authorization,
    string? FailureDetail)
{
    /// <summary>
    /// Resolved with no header, so the probe presents nothing; this fits only an endpoint with no
    /// credential scheme.
    /// </summary>
    public static ProbeCredentialResolution Open() => new(Resolved: true, Authorization: null, FailureDetail: null);

    /// <summary>
    /// The value becomes the whole Authorization header, so it must already carry its scheme word;
    /// nothing here prepends one.
    /// </summary>
    public static ProbeCredentialResolution Bearer(string value) => new(Resolved: true, Authorization: value, FailureDetail: null);

    /// <summary>
    /// Authorization is null here as in Open, and only Resolved false tells the two apart.
    /// </summary>
    public static ProbeCredentialResolution Unresolved(string detail) => new(Resolved: false, Authorization: null, FailureDetail: detail);
}

/// <summary>
/// Resolves whatever credential a partner endpoint's probe must present. Loft never holds
/// the credential itself — the commissioned endpoint carries only an indirection to the
/// partner's secure store, and resolving that indirection at the moment of the read is the
/// probe's job, not the commissioning record's.
/// </summary>
public interface IProbeCredentialResolver
{
    Task<ProbeCredentialResolution> ResolveAsync(LoftCommission commission, CancellationToken ct = default);
}

/// <summary>
/// The default: no secure-store integration is wired in this release, so a commissioned
/// credential handle cannot be resolved and the probe says so, naming the endpoint and
/// scheme — rather than presenting the handle string as if it were the credential, or
/// presenting no credential at all and letting the partner's 401 masquerade as conformance
/// drift. An endpoint with no credential scheme resolves as open.
/// </summary>
public sealed class UnresolvedProbeCredentialResolver : IProbeCredentialResolver
{
    public Task<ProbeCredentialResolution> ResolveAsync(LoftCommission commission, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(commission);

        var credential = commission.Artifact.Endpoint.Credential;
        // A missing credential block is treated the same as an explicit None scheme, so the
        // endpoint resolves as open.
        var scheme = credential?.Scheme ?? CommissionedCredentialScheme.None;

        // No I/O happens, so the token is never consulted and the returned task is already
        // completed.
        return Task.FromResult(scheme == CommissionedCredentialScheme.None
            ? ProbeCredentialResolution.Open()
            : ProbeCredentialResolution.Unresolved(
                $"Endpoint '{commission.Artifact.Endpoint.EndpointId}' authenticates with {scheme} and this "
                + "build has no secure-store integration to resolve the bound handle into a credential."));
    }
}
