/*
 * Persists a commission's reachability baseline, drift throttle state and last run record, each
 * readable and writable on its own, with every call returning a Result.
 */
using Belrorex.Core;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

public interface IReachabilityStateStore
{
    Result<ReachabilityStateSnapshot> ReadSnapshot(string commissionId);

    /// <summary>
    /// Takes the previously read snapshot as expected together with the new baseline, throttle and
    /// record, so one call carries everything a sweep writes.
    /// </summary>
    Result<ReachabilityRunRecord> CommitSweep(
        ReachabilityStateSnapshot expected,
        DependencyReachabilityBaseline baseline,
        DriftThrottleState throttle,
        ReachabilityRunRecord record);

    Result<DependencyReachabilityBaseline> GetBaseline(string commissionId);

    Result<DependencyReachabilityBaseline> SaveBaseline(DependencyReachabilityBaseline baseline);

    Result<DriftThrottleState> GetThrottleState(string commissionId);

    Result<DriftThrottleState> SaveThrottleState(DriftThrottleState state);

    Result<ReachabilityRunRecord> GetLastRun(string commissionId);

    Result<ReachabilityRunRecord> SaveLastRun(ReachabilityRunRecord record);
}
