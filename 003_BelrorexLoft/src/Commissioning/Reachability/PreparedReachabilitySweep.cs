using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>The comparison's inputs, its throttle state and the sweep they
/// produced.</summary>
public sealed record PreparedReachabilitySweep(
    ReachabilityStateSnapshot Expected,
    DependencyReachabilityBaseline Baseline,
    DriftThrottleState Throttle,
    ReachabilitySweep Sweep);
