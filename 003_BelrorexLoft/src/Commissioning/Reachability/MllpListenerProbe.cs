using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Reachability of the engine's inbound MLLP listener: the host and port it binds.
/// <para>
/// This proves the listener is there to be spoken to, and nothing more. A completed connection
/// is not an acknowledged message, and nothing is sent to find out otherwise: pushing an HL7
/// message at a running interface is a commissioning act with its own waiver, and a reachability
/// tick taking one would be doing real and possibly unauthorised work.
/// </para>
/// <para>
/// Nothing is captured here. A port either answers or it does not, and what it answered is not
/// something worth keeping.
/// </para>
/// </summary>
public sealed class MllpListenerProbe : IDependencyReachabilityProbe
{
    private readonly ITcpConnectivity _tcp;
    private readonly IDependencyTargetGuard _targets;

    public MllpListenerProbe(ITcpConnectivity tcp, IDependencyTargetGuard? targets = null)
    {
        _tcp = tcp;
        _targets = targets ?? new DependencyTargetGuard();
    }

    public LoftDependencyKind Kind => LoftDependencyKind.MllpListener;

    public async Task<DependencyObservation> ObserveAsync(
        LoftDependency dependency,
        DependencyProbeContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dependency);
        cancellationToken.ThrowIfCancellationRequested();
        // A kind mismatch is reported the same way as a declaration the guard refuses, so a probe
        // handed the wrong dependency reports NotObserved and never opens a connection.
        if (dependency.Kind != Kind || _targets.Validate(dependency).IsFailure)
        {
            return DependencyObservation.NotObserved(
                dependency,
                context.NowUtc,
                "LOFT_DEPENDENCY_TARGET_INVALID",
                "The MLLP dependency declaration is not admitted.");
        }
        // Resolution runs only after validation, and its own error code and message are passed
        // through unchanged so the cause of the failure is kept.
        var endpoint = _targets.ResolveHostPort(dependency);
        if (endpoint.IsFailure)
        {
            return DependencyObservation.NotObserved(
                dependency,
                context.NowUtc,
                endpoint.Error.Code,
                endpoint.Error.Message);
        }
        var connected = await _tcp.ConnectAsync(
            endpoint.Value.Host,
            endpoint.Value.Port,
            context.RequestTimeout,
            cancellationToken).ConfigureAwait(false);
        // A refused or timed-out connect is Down, not NotObserved: the target was admitted and the
        // attempt was really made.
        if (!connected.Connected)
        {
            return DependencyObservation.Down(
                dependency,
                context.NowUtc,
                connected.Detail ?? "The listener did not accept a connection.");
        }
        // Up always carries a limit code, so readers of this observation see that only the TCP
        // accept was proven and no message acknowledgement.
        return DependencyObservation.Up(
            dependency,
            context.NowUtc,
            connected.ElapsedMs,
            null) with
        {
            LimitCode = "LOFT_REACHABILITY_MLLP_ACCEPTANCE_NOT_OBSERVED",
            Detail = "The listener accepted a connection. Whether it would accept and acknowledge a message is not observed: proving that would mean sending one into a live interface.",
        };
    }
}
