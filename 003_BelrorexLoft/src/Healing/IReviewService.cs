/*
 * Human review actions for healing rules: single approve, reject or approve-with-modification each
 * return the rule in a Result, while batch approve and reject return an int count in a Result.
 */
using Belrorex.Core;
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Human-in-the-loop approval workflow for proposed healing rules.
/// </summary>
public interface IReviewService
{
    Task<Result<HealingRule>> ApproveRuleAsync(string ruleId, string approvedBy, CancellationToken ct = default);
    Task<Result<HealingRule>> RejectRuleAsync(string ruleId, string rejectedBy, string? reason = null, CancellationToken ct = default);
    /// <summary>
    /// The modified definition is a plain string, the same shape
    /// IHealingReviewRepository.UpdateRuleDefinitionAsync accepts.
    /// </summary>
    Task<Result<HealingRule>> ApproveWithModificationAsync(string ruleId, string modifiedDefinition, string approvedBy, CancellationToken ct = default);
    Task<Result<int>> BatchApproveAsync(IEnumerable<string> ruleIds, string approvedBy, CancellationToken ct = default);
    Task<Result<int>> BatchRejectAsync(IEnumerable<string> ruleIds, string rejectedBy, string? reason = null, CancellationToken ct = default);
}
