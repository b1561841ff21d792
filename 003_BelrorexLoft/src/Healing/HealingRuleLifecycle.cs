using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Manages rule lifecycle transitions: Proposed → Approved → Monitoring → Active → Retired.
/// </summary>
public sealed class HealingRuleLifecycle : IHealingRuleLifecycle
{
    private readonly IHealingRuleRepository _repository;
    private readonly ILogger<HealingRuleLifecycle> _logger;

    /// <summary>
    /// Max active rules per interface (safety cap to reduce conflict risk).
    /// </summary>
    public int MaxActiveRulesPerInterface => 5;

    /// <summary>
    /// Successful monitoring passes needed before auto-advancing to Active.
    /// </summary>
    public int MonitoringThreshold { get; init; } = 100;

    public HealingRuleLifecycle(IHealingRuleRepository repository, ILogger<HealingRuleLifecycle> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Only Proposed rules can be approved, and approval moves straight on to Monitoring.
    /// </summary>
    public async Task<Result<HealingRule>> ApproveAsync(string ruleId, string approvedBy, CancellationToken ct = default)
    {
        var rule = await _repository.GetRuleAsync(ruleId, ct);
        if (rule is null)
            return Result<HealingRule>.Failure("Rule not found");

        if (rule.State != HealingRuleState.Proposed)
            return Result<HealingRule>.Failure($"Cannot approve rule in state {rule.State}");

        // Check max active rules per interface
        var activeCount = await _repository.CountActiveRulesAsync(rule.InterfaceId, ct);
        if (activeCount >= MaxActiveRulesPerInterface)
            return Result<HealingRule>.Failure($"Interface {rule.InterfaceId} already has {activeCount} active rules (max {MaxActiveRulesPerInterface})");

        var approved = rule with
        {
            State = HealingRuleState.Approved,
            ApprovedAt = DateTime.UtcNow,
            ApprovedBy = approvedBy
        };
        // The rule is saved twice, first as Approved and then as Monitoring; if the second save
        // fails the rule is left in Approved.
        await _repository.SaveRuleAsync(approved, ct);

        _logger.LogInformation("Rule {RuleId} approved by {ApprovedBy}, entering monitoring", ruleId, approvedBy);

        // Automatically move to monitoring
        var monitoring = approved with { State = HealingRuleState.Monitoring };
        await _repository.SaveRuleAsync(monitoring, ct);

        return Result<HealingRule>.Success(monitoring);
    }

    public async Task<Result<HealingRule>> RetireAsync(string ruleId, CancellationToken ct = default)
    {
        var rule = await _repository.GetRuleAsync(ruleId, ct);
        if (rule is null)
            return Result<HealingRule>.Failure("Rule not found");

        // Any state except Retired can be retired, including Proposed.
        if (rule.State == HealingRuleState.Retired)
            return Result<HealingRule>.Failure("Rule is already retired");

        var retired = rule with
        {
            State = HealingRuleState.Retired,
            RetiredAt = DateTime.UtcNow
        };
        await _repository.SaveRuleAsync(retired, ct);

        _logger.LogInformation("Rule {RuleId} retired", ruleId);

        return Result<HealingRule>.Success(retired);
    }

    /// <summary>
    /// Only rules in Monitoring accept passes. Every call raises the total count, but only passing
    /// validations count toward the threshold.
    /// </summary>
    public async Task<Result<HealingRule>> RecordMonitoringPassAsync(string ruleId, bool validationPassed, CancellationToken ct = default)
    {
        var rule = await _repository.GetRuleAsync(ruleId, ct);
        if (rule is null)
            return Result<HealingRule>.Failure("Rule not found");

        if (rule.State != HealingRuleState.Monitoring)
            return Result<HealingRule>.Failure($"Rule is not in Monitoring state (current: {rule.State})");

        var updated = rule with
        {
            MonitoringCount = rule.MonitoringCount + 1,
            MonitoringPassCount = validationPassed ? rule.MonitoringPassCount + 1 : rule.MonitoringPassCount
        };

        // Auto-advance to Active after threshold of successful monitoring passes
        if (updated.MonitoringPassCount >= MonitoringThreshold)
        {
            updated = updated with { State = HealingRuleState.Active };
            _logger.LogInformation(
                "Rule {RuleId} auto-advanced to Active after {Count} successful monitoring passes",
                ruleId, updated.MonitoringPassCount);
        }

        await _repository.SaveRuleAsync(updated, ct);
        return Result<HealingRule>.Success(updated);
    }
}
