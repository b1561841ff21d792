using Belrorex.Core;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

public enum DependencyReachability
{
    /// <summary>
    /// NotObserved must not count as Unreachable; it is a transient miss, not a failure.
    /// </summary>
    Reachable = 0,
    Unreachable = 1,
    AuthenticationFailed = 2,
    /// <summary>Transient observability miss — no path-confirmed TCP positive succeeded.</summary>
    NotObserved = 3,
}
