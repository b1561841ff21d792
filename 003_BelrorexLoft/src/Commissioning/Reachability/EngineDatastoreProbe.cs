using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Reachability;

// ─────────────────────────────────────────────────────────────────────────
// The engine datastore probe.
//
// Answerable from inside Loft — read directly against a declared engine
// host, no Ignition gateway configuration. The admitted shape, exactly the
// query layer's convention (BoundDatastoreHandle): a provider, a connection
// string, and a redacted audit label. The string is read from the store,
// handed to one provider client for one open, and disposed — not logged, not
// cached past the call, absent from every observation. No credential is
// bound for the commissioning-active case: the datastore
// credential is staged for later readiness surfaces, and absence is NOT an
// observation of password rotation.
// ─────────────────────────────────────────────────────────────────────────

public sealed class EngineDatastoreProbe : IDependencyReachabilityProbe
{
    private readonly ITcpConnectivity _tcp;
    private readonly IDatastoreSessionOpener _sessions;
    // Admission to a host:port (design/rework/LOFT-DEPENDENCY-URL-GUARD.md):
    // every probe target crosses the same guard, so target mutation after
    // commit cannot widen what the worker will reach.
    private readonly IDependencyTargetGuard _targets;

    public EngineDatastoreProbe(
        ITcpConnectivity tcp, IDatastoreSessionOpener sessions,
        DatastoreTargetBinding binding,
        IDependencyTargetGuard? targets = null)
    {
        _tcp = tcp;
        _sessions = sessions;
        _binding = binding;
        _targets = targets ?? new DependencyTargetGuard();
    }

    public LoftDependencyKind Kind => LoftDependencyKind.EngineDatastore;

    /// <summary>
    /// Order is fixed: kind check, target admission, credential binding, TCP connect, then session.
    /// Each step can end the observation, so a later step never runs against a target an earlier
    /// step refused.
    /// </summary>
    public async Task<DependencyObservation> ObserveAsync(
        LoftDependency dependency, DependencyProbeContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dependency);
        cancellationToken.ThrowIfCancellationRequested();

        // A probe handed another kind's declaration reports NotObserved rather than throwing, so a
        // mixed batch still yields one observation per dependency.
        if (dependency.Kind != Kind)
        {
            return DependencyObservation.NotObserved(dependency, context.NowUtc,
                "LOFT_DEPENDENCY_TARGET_INVALID",
                "The datastore probe requires a datastore declaration.");
        }

        // Admission first: a stored target that no longer passes is outside
        // the admitted shape, and the probe is told so rather than dialing it.
        var admitted = _targets.Validate(dependency);
        if (admitted.IsFailure)
        {
            return DependencyObservation.NotObserved(dependency, context.NowUtc,
                admitted.Error.Code, admitted.Error.Message);
        }
        // Admission passing does not guarantee a host:port. Resolution can still fail and is
        // reported the same way, without dialing.
        var hostPort = _targets.ResolveHostPort(dependency);
        if (hostPort.IsFailure)
        {
            return DependencyObservation.NotObserved(dependency, context.NowUtc,
                hostPort.Error.Code, hostPort.Error.Message);
        }

        // Read the string (when one is bound) under the same discipline as
        // the query engine's resolver. No string, no session.
        BoundDatastoreConnection? connection = null;
        var credentialKey = dependency.CredentialKey;
        // Null or empty key both mean "no credential bound". The store is never read, and the
        // connection stays null.
        if (!string.IsNullOrEmpty(credentialKey))
        {
            var resolution = await context.Credentials
                .ReadAsync(credentialKey!, cancellationToken).ConfigureAwait(false);
            // An unresolved read does not end the probe. Connection stays null and the TCP result
            // is still reported, as Up limited by CREDENTIAL_UNRESOLVABLE.
            if (resolution.Resolved && resolution.Credential is { } credential)
            {
                // The binding re-validates the target profile, so a string
                // belonging to another store is refused outright — mislabeled
                // credentials are never silently accepted.
                var bound = _binding.Bind(dependency, credential);
                // A binding failure returns before any TCP dial. A credential that does not match
                // this target is never paired with a connect.
                if (bound.IsFailure)
                {
                    return DependencyObservation.NotObserved(dependency, context.NowUtc,
                        bound.Error.Code, bound.Error.Message);
                }
                connection = bound.Value;
            }
        }

        // TCP first, cheap and ungated: an unreachable host is Down whether
        // or not a string is bound.
        cancellationToken.ThrowIfCancellationRequested();
        // The probe uses the binding's dial address when the engine reported
        // serverless — the declared host:port then being a placeholder that
        // would dial a wrong host. Nothing else changes in shape.
        var dialAt = connection?.Address ?? hostPort.Value;
        // When a binding exists its Address wins over the declared host:port. TCP and session then
        // dial the same place.
        var connect = await _tcp.ConnectAsync(
            dialAt.Host, dialAt.Port,
            context.RequestTimeout, cancellationToken).ConfigureAwait(false);
        // Down here holds regardless of credential state. A refused port is never reported as
        // Unauthenticated.
        if (!connect.Connected)
        {
            return DependencyObservation.Down(dependency, context.NowUtc,
                "The datastore did not accept a connection.");
        }

        // No bound string: answer TCP, stated plainly as the thing it is.
        if (string.IsNullOrEmpty(dependency.CredentialKey))
        {
            return DependencyObservation.Up(dependency, context.NowUtc, connect.ElapsedMs)
                with
                {
                    LimitCode = "LOFT_REACHABILITY_DATASTORE_SESSION_NOT_OBSERVED",
                    Detail = "The datastore port is answering. No credential is bound, so "
                           + "whether a session would open is not observed — a listening port "
                           + "outlives a database that will not accept work."
                };
        }

        // Only reached with a non-empty key and a failed read. The port answered, so this is Up
        // but limited, not Down.
        if (connection is null)
        {
            return DependencyObservation.Up(dependency, context.NowUtc, connect.ElapsedMs)
                with
                {
                    LimitCode = "LOFT_REACHABILITY_CREDENTIAL_UNRESOLVABLE",
                    Detail = "The bound secure-store handle could not supply a datastore credential."
                };
        }

        // Session: the one thing the ledger's live/stored-only estate is
        // waiting for. One operation, bounded by the request timeout, the
        // string disposed at the end of it.
        var session = await _sessions.OpenAsync(connection, context.RequestTimeout, cancellationToken)
            .ConfigureAwait(false);
        // Elapsed time is the TCP connect's, not the session's, in every Up branch. NotAttempted
        // and any other outcome fall to the default arm: Up with SESSION_NOT_OBSERVED, because the
        // port did answer.
        return session.Outcome switch
        {
            DatastoreSessionOutcome.Opened => DependencyObservation.Up(dependency, context.NowUtc,
                connect.ElapsedMs, session.ServerVersion),
            DatastoreSessionOutcome.Refused => DependencyObservation.Unauthenticated(
                dependency, context.NowUtc,
                session.Detail ?? "The datastore refused the bound credential."),
            DatastoreSessionOutcome.Unreachable => DependencyObservation.Down(dependency,
                context.NowUtc, session.Detail ?? "No datastore session was established."),
            _ => DependencyObservation.Up(dependency, context.NowUtc, connect.ElapsedMs) with
            {
                LimitCode = "LOFT_REACHABILITY_DATASTORE_SESSION_NOT_OBSERVED",
                Detail = session.Detail ?? "This host cannot open a datastore session."
            },
        };
    }

    private readonly DatastoreTargetBinding _binding;
}
