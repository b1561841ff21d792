using System.Text.Json.Serialization;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// reachability_state.v1: the reconstructable snapshot the cron loop commits after
/// each pass. Baseline + throttle + last-run record travel together so the loop's resume/throttle/no-alert
/// choice is one coherent decision from one durable source (no dual-truth between ledger and snapshot).
/// </summary>
public sealed record ReachabilityStateSnapshot
{
    /// <summary>
    /// JsonRequired makes reading fail when the field is missing, so the default of 1 applies only
    /// to snapshots built in code.
    /// </summary>
    [JsonRequired]
    public int SchemaVersion { get; init; } = 1;

    public required string CommissionId { get; init; }

    public DependencyReachabilityBaseline? Baseline { get; init; }

    public DriftThrottleState? Throttle { get; init; }

    public ReachabilityRunRecord? LastRun { get; init; }
}
