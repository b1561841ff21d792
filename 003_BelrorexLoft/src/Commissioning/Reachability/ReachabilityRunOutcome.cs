using Belrorex.Core;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Waiting keeps old state; only Swept produces an evaluation, and Blocked means a target or
/// credential was invalid.
/// </summary>
public enum ReachabilityRunOutcome
{
    /// <summary>A sweep reached every selected dependency and an evaluation was produced.</summary>
    Swept = 0,

    /// <summary>Prevention held, or a transient un-evaluable selection kept old state.</summary>
    Waiting = 1,

    /// <summary>A selected dependency could not be validly probed (target or credential).</summary>
    Blocked = 2
}
