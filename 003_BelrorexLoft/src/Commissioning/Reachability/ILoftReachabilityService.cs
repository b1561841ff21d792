/*
 * Declares an on-demand sweep for one commission plus reads of its last run and of all statuses,
 * each result wrapped in Result.
 */
using Belrorex.Core;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Runs an on-demand dependency reachability sweep.
/// </summary>
public interface ILoftReachabilityService
{
    Task<Result<ReachabilityRunRecord>> RunAsync(
        string commissionId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default);

    Result<ReachabilityRunRecord> GetLastRun(string commissionId);

    Result<IReadOnlyList<LoftReachabilityStatus>> ListStatus();
}
