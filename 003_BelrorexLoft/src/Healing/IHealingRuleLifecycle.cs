using Belrorex.Core;
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Manages the lifecycle of healing rules: proposal, approval, monitoring, and retirement.
/// </summary>
public interface IHealingRuleLifecycle
{
    /// <summary>
    /// Approves a proposed healing rule.
    /// Enforces the per-interface cap on active healing rules.
    /// </summary>
    Task<Result<HealingRule>> ApproveAsync(string ruleId, string approvedBy, CancellationToken ct = default);

    /// <summary>
    /// Retires an active or monitoring healing rule.
    /// </summary>
    Task<Result<HealingRule>> RetireAsync(string ruleId, CancellationToken ct = default);

    /// <summary>
    /// Records a monitoring pass for a rule in Monitoring state.
    /// After enough consecutive passes, auto-promotes to Active.
    /// </summary>
    Task<Result<HealingRule>> RecordMonitoringPassAsync(string ruleId, bool validationPassed, CancellationToken ct = default);

    /// <summary>
    /// Gets the maximum number of active rules allowed per interface.
    /// </summary>
    int MaxActiveRulesPerInterface { get; }
}
