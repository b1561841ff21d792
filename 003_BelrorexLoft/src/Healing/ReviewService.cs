/*
 * Carries proposed healing rules through human review: approve, reject, approve after editing the
 * definition, and batch forms of approve and reject. Each single-rule path loads the rule and
 * fails with RULE_NOT_FOUND or INVALID_STATE unless it exists and is Proposed. It then persists
 * the new state, writes an audit entry, acts on the rule's message buffer and removes the rule
 * from the review queue. The returned rule is the loaded object, with its state fields patched in
 * memory to match what was persisted.
 */
using System.Text.Json;
using Belrorex.Core;
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

public sealed class ReviewService(
    IHealingReviewRepository repository,
    IReviewQueue reviewQueue,
    IMessageBuffer messageBuffer,
    IHealingAuditService auditService) : IReviewService
{
    public async Task<Result<HealingRule>> ApproveRuleAsync(string ruleId, string approvedBy, CancellationToken ct = default)
    {
        var rule = await repository.GetRuleAsync(ruleId, ct);
        if (rule is null)
            return Result<HealingRule>.Failure(Error.Create("RULE_NOT_FOUND", $"Rule {ruleId} not found"));

        // Only Proposed rules may change here, so a second approval, or a reject after approval,
        // fails with INVALID_STATE instead of rerunning the buffer and queue steps.
        if (rule.State != HealingRuleState.Proposed)
            return Result<HealingRule>.Failure(Error.Create("INVALID_STATE", $"Rule {ruleId} is in state {rule.State}, expected Proposed"));

        await repository.UpdateRuleStateAsync(ruleId, HealingRuleState.Approved, approvedBy, ct);
        await auditService.LogAsync(ruleId, rule.InterfaceId, "approved", approvedBy, ct: ct);

        // Replay buffered messages
        await messageBuffer.ReplayAsync(ruleId, ct);

        // Remove from review queue
        await reviewQueue.RemoveAsync(ruleId, ct);

        // Update the model to reflect changes
        rule.State = HealingRuleState.Approved;
        rule.ApprovedBy = approvedBy;
        rule.ApprovedAt = DateTime.UtcNow;

        return Result<HealingRule>.Success(rule);
    }

    public async Task<Result<HealingRule>> RejectRuleAsync(string ruleId, string rejectedBy, string? reason = null, CancellationToken ct = default)
    {
        var rule = await repository.GetRuleAsync(ruleId, ct);
        if (rule is null)
            return Result<HealingRule>.Failure(Error.Create("RULE_NOT_FOUND", $"Rule {ruleId} not found"));

        if (rule.State != HealingRuleState.Proposed)
            return Result<HealingRule>.Failure(Error.Create("INVALID_STATE", $"Rule {ruleId} is in state {rule.State}, expected Proposed"));

        // Rejection moves the rule straight to Retired. No approver is recorded, and the buffered
        // messages are discarded through ReleaseAsync rather than replayed.
        await repository.UpdateRuleStateAsync(ruleId, HealingRuleState.Retired, ct: ct);
        await auditService.LogAsync(ruleId, rule.InterfaceId, "rejected", rejectedBy, reason: reason, ct: ct);

        // Release buffered messages
        await messageBuffer.ReleaseAsync(ruleId, ct);

        // Remove from review queue
        await reviewQueue.RemoveAsync(ruleId, ct);

        rule.State = HealingRuleState.Retired;
        rule.RetiredAt = DateTime.UtcNow;

        return Result<HealingRule>.Success(rule);
    }

    public async Task<Result<HealingRule>> ApproveWithModificationAsync(string ruleId, string modifiedDefinition, string approvedBy, CancellationToken ct = default)
    {
        var rule = await repository.GetRuleAsync(ruleId, ct);
        if (rule is null)
            return Result<HealingRule>.Failure(Error.Create("RULE_NOT_FOUND", $"Rule {ruleId} not found"));

        if (rule.State != HealingRuleState.Proposed)
            return Result<HealingRule>.Failure(Error.Create("INVALID_STATE", $"Rule {ruleId} is in state {rule.State}, expected Proposed"));

        // The definition is saved and the change is audited with both the old and new JSON before
        // delegating to ApproveRuleAsync. That call reloads the rule, rechecks its state and
        // writes a separate approved audit entry.
        await repository.UpdateRuleDefinitionAsync(ruleId, modifiedDefinition, ct);
        await auditService.LogAsync(ruleId, rule.InterfaceId, "modified", approvedBy, null,
            JsonSerializer.Serialize(new { originalDefinition = rule.RuleDefinitionJson, newDefinition = modifiedDefinition }), ct);

        return await ApproveRuleAsync(ruleId, approvedBy, ct);
    }

    public async Task<Result<int>> BatchApproveAsync(IEnumerable<string> ruleIds, string approvedBy, CancellationToken ct = default)
    {
        var successCount = 0;
        // Each id is approved on its own, and an id whose Result is a failure is simply not
        // counted. Passing three ids where one is unknown returns a success with 2.
        foreach (var ruleId in ruleIds)
        {
            var result = await ApproveRuleAsync(ruleId, approvedBy, ct);
            if (result.IsSuccess) successCount++;
        }
        return Result<int>.Success(successCount);
    }

    public async Task<Result<int>> BatchRejectAsync(IEnumerable<string> ruleIds, string rejectedBy, string? reason = null, CancellationToken ct = default)
    {
        var successCount = 0;
        foreach (var ruleId in ruleIds)
        {
            var result = await RejectRuleAsync(ruleId, rejectedBy, reason, ct);
            if (result.IsSuccess) successCount++;
        }
        return Result<int>.Success(successCount);
    }
}
