namespace Belrorex.Loft.Healing.Models;

/// <summary>
/// Lifecycle state of a proposed or active healing rule.
/// </summary>
public enum HealingRuleState
{
    /// <summary>
    /// Rule has been generated from a deviation but not yet reviewed.
    /// In a high-noise environment, multiple Proposed rules may be created
    /// for the same deviation pattern.
    /// </summary>
    Proposed,

    /// <summary>
    /// Rule has been reviewed and approved by a human operator.
    /// </summary>
    Approved,

    /// <summary>
    /// Rule has been automatically approved under controlled conditions
    /// (supervised tuning phase with per-interface caps).
    /// </summary>
    AutoApproved,

    /// <summary>
    /// Rule has been applied to production traffic and is being monitored
    /// against a zero-rejection baseline. Auto-promote to Active after N consecutive successes.
    /// </summary>
    Monitoring,

    /// <summary>
    /// Rule has passed monitoring and is now actively
    /// applied to all matching incoming messages without human intervention.
    /// </summary>
    Active,

    /// <summary>
    /// Rule has been retired — either superseded by a better rule or
    /// deactivated due to performance degradation.
    /// </summary>
    Retired,

    /// <summary>
    /// Rule was proposed and rejected by a human operator.
    /// </summary>
    Rejected
}
