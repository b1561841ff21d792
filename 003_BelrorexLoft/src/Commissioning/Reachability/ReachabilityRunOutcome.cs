using Belrorex.Core;
using Belrorex.Core.Services.Alerting;
using Belrorex.Loft.Commissioning.Drift;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Secrets;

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
