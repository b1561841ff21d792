namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Reachability of an SFTP dependency: the TCP port first, then, when a credential is bound,
/// one SSH authentication that opens no channel and touches no file. Without a bound or
/// resolvable credential the answer is the port alone, said plainly as a limit.
/// </summary>
public sealed class SftpDependencyProbe : IDependencyReachabilityProbe
{
    private readonly ITcpConnectivity _tcp;
    private readonly ISftpAuthenticationCheck _authentication;
    private readonly IDependencyTargetGuard _targets;

    public SftpDependencyProbe(
        ITcpConnectivity tcp,
        ISftpAuthenticationCheck authentication,
        IDependencyTargetGuard? targets = null)
    {
        _tcp = tcp;
        _authentication = authentication;
        _targets = targets ?? new DependencyTargetGuard();
    }

    public LoftDependencyKind Kind => LoftDependencyKind.Sftp;

    public async Task<DependencyObservation> ObserveAsync(
        LoftDependency dependency,
        DependencyProbeContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dependency);
        cancellationToken.ThrowIfCancellationRequested();

        if (dependency.Kind != Kind || _targets.Validate(dependency).IsFailure)
        {
            return DependencyObservation.NotObserved(dependency, context.NowUtc,
                "LOFT_DEPENDENCY_TARGET_INVALID",
                "The SFTP dependency declaration is not admitted.");
        }

        var endpoint = _targets.ResolveHostPort(dependency);
        if (endpoint.IsFailure)
        {
            return DependencyObservation.NotObserved(dependency, context.NowUtc,
                endpoint.Error.Code, endpoint.Error.Message);
        }

        var connected = await _tcp.ConnectAsync(
            endpoint.Value.Host, endpoint.Value.Port, context.RequestTimeout, cancellationToken).ConfigureAwait(false);
        if (!connected.Connected)
        {
            return DependencyObservation.Down(dependency, context.NowUtc,
                string.IsNullOrEmpty(connected.Detail) ? "The SFTP server did not accept a connection." : connected.Detail);
        }

        if (string.IsNullOrEmpty(dependency.CredentialKey))
        {
            return DependencyObservation.Up(dependency, context.NowUtc, connected.ElapsedMs) with
            {
                LimitCode = ReachabilityLimits.SftpAuthenticationNotObserved,
                Detail = "The SFTP port is answering. No credential is bound, so whether a login would be accepted is not observed.",
            };
        }

        var resolution = await context.Credentials.ReadAsync(dependency.CredentialKey, cancellationToken).ConfigureAwait(false);
        if (!resolution.Resolved || resolution.Credential is not { } credential)
        {
            return DependencyObservation.Up(dependency, context.NowUtc, connected.ElapsedMs) with
            {
                LimitCode = ReachabilityLimits.CredentialUnresolvable,
                Detail = "The bound secure-store handle could not supply an SFTP credential.",
            };
        }

        var authenticated = await _authentication.AuthenticateAsync(
            endpoint.Value.Host, endpoint.Value.Port, credential, context.RequestTimeout, cancellationToken).ConfigureAwait(false);
        return authenticated.Outcome switch
        {
            SftpAuthOutcome.Authenticated => DependencyObservation.Up(dependency, context.NowUtc, connected.ElapsedMs),
            SftpAuthOutcome.Refused => DependencyObservation.Unauthenticated(dependency, context.NowUtc,
                authenticated.Detail ?? "The SFTP server refused the bound credential."),
            SftpAuthOutcome.Unreachable => DependencyObservation.Down(dependency, context.NowUtc,
                authenticated.Detail ?? "The SFTP server did not complete the SSH handshake."),
            _ => DependencyObservation.Up(dependency, context.NowUtc, connected.ElapsedMs) with
            {
                LimitCode = ReachabilityLimits.SftpAuthenticationNotObserved,
                Detail = authenticated.Detail ?? "SSH authentication was not attempted.",
            },
        };
    }
}
