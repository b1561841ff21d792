/*
 * Prepare and Evaluate take the same commission, observations and time; only Prepare returns its
 * outcome inside a Result.
 */
using Belrorex.Core;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

public interface IReachabilityEvaluator
{
    Result<PreparedReachabilitySweep> Prepare(
        LoftCommission commission,
        IReadOnlyList<DependencyObservation> observations,
        DateTimeOffset nowUtc);

    ReachabilitySweep Evaluate(
        LoftCommission commission,
        IReadOnlyList<DependencyObservation> observations,
        DateTimeOffset nowUtc);
}
