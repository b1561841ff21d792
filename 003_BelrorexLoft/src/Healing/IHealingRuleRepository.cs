using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Persistence layer for healing rules and application evidence.
/// </summary>
public interface IHealingRuleRepository
{
    /// <summary>
    /// Initializes database schema if not already present.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Stores a healing rule.
    /// </summary>
    Task SaveRuleAsync(HealingRule rule, CancellationToken ct = default);
    Task<HealingRule?> GetRuleAsync(string ruleId, CancellationToken ct = default);
    /// <summary>
    /// When state is null, rules in every state are listed for the interface.
    /// </summary>
    Task<IReadOnlyList<HealingRule>> ListRulesAsync(string interfaceId, HealingRuleState? state = null, CancellationToken ct = default);
    /// <summary>
    /// Used to enforce the per-interface cap on active rules.
    /// </summary>
    Task<int> CountActiveRulesAsync(string interfaceId, CancellationToken ct = default);

    /// <summary>
    /// Records evidence that a rule was applied to a message.
    /// </summary>
    Task SaveApplicationAsync(RuleApplication application, CancellationToken ct = default);
    Task<IReadOnlyList<RuleApplication>> ListApplicationsAsync(string ruleId, CancellationToken ct = default);
}
