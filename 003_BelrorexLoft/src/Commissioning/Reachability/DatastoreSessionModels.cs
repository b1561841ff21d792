namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Whether a committed engine datastore route's TCP port accepted. Never derived
/// from any SQL probe.
/// </summary>
public enum DatastoreSessionOutcome
{
    /// <summary>A credential-bare <see cref="BoundDatastoreConnection"/> reached its loopback route.</summary>
    Opened = 0,

    /// <summary>Provider-convention target validation refused after open; raw target withheld.</summary>
    Refused = 1,

    /// <summary>A timeout, network, or driver-clean unreachable failure — never secret content.</summary>
    Unreachable = 2,

    /// <summary>Disabled, unsupported, or unavailable; the commission stays <c>reachable</c>.</summary>
    NotAttempted = 3
}

/// <summary>
/// Explicit values keep persisted provider choices stable.
/// </summary>
public enum DatastoreProvider
{
    /// <summary>
    /// Only these two providers exist; any other engine datastore falls outside session opening.
    /// </summary>
    Postgres = 0,
    SqlServer = 1
}

/// <summary>Opens a credential-bare diagnostic session to a bound datastore route.</summary>
public interface IDatastoreSessionOpener
{
    /// <summary>
    /// Returns a result rather than throwing; the timeout bounds the open attempt only.
    /// </summary>
    Task<DatastoreSessionResult> OpenAsync(BoundDatastoreConnection connection, TimeSpan timeout, CancellationToken ct);
}
