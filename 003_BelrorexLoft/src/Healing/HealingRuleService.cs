/*
 * Serves the API layer by turning healing rules, review-queue entries and audit records into DTOs.
 * Reads go to the healing review repository, the review queue and the audit service. Approve and
 * reject are handed to the review service, and its Result is rewrapped with the rule mapped
 * through MapToDto. GetRulesAsync starts from pending review-queue entries and then loads each
 * rule, so it returns only rules that are queued for review.
 */
namespace Belrorex.Loft.Healing;

using Belrorex.Core;
using Belrorex.Loft.Healing.Models;

/// <summary>
/// API-facing healing rule management service.
/// </summary>
public sealed class HealingRuleService : IHealingRuleService
{
    private readonly IHealingReviewRepository _repository;
    private readonly IReviewService _reviewService;
    private readonly IReviewQueue _reviewQueue;
    private readonly ICircuitBreaker _circuitBreaker;
    private readonly IHealingAuditService _auditService;

    public HealingRuleService(
        IHealingReviewRepository repository,
        IReviewService reviewService,
        IReviewQueue reviewQueue,
        ICircuitBreaker circuitBreaker,
        IHealingAuditService auditService)
    {
        _repository = repository;
        _reviewService = reviewService;
        _reviewQueue = reviewQueue;
        _circuitBreaker = circuitBreaker;
        _auditService = auditService;
    }

    public async Task<IReadOnlyList<HealingRuleDto>> GetRulesAsync(HealingRuleQuery query, CancellationToken ct = default)
    {
        // The queue, not the rule table, drives this listing. Each pending entry costs one
        // repository lookup, results keep the queue's order, and the optional state and rule-type
        // filters are applied in memory afterwards.
        var pending = await _reviewQueue.GetPendingAsync(query.InterfaceId, ct);
        var results = new List<HealingRuleDto>();

        foreach (var entry in pending)
        {
            var rule = await _repository.GetRuleAsync(entry.RuleId, ct);
            // A queue entry whose rule can no longer be loaded is skipped instead of failing the
            // whole listing.
            if (rule is null)
            {
                continue;
            }

            if (query.State.HasValue && rule.State != query.State.Value)
            {
                continue;
            }

            if (query.RuleType is not null && rule.RuleType != query.RuleType)
            {
                continue;
            }

            results.Add(MapToDto(rule));
        }

        return results;
    }

    public async Task<HealingRuleDto?> GetRuleAsync(string ruleId, CancellationToken ct = default)
    {
        var rule = await _repository.GetRuleAsync(ruleId, ct);
        return rule is null ? null : MapToDto(rule);
    }

    public async Task<Result<HealingRuleDto>> ApproveRuleAsync(string ruleId, string approvedBy, CancellationToken ct = default)
    {
        // On success the returned rule is mapped to a DTO; on failure the error passes through
        // unchanged, so callers see the review service's own message.
        var result = await _reviewService.ApproveRuleAsync(ruleId, approvedBy, ct);
        return result.IsSuccess
            ? Result<HealingRuleDto>.Success(MapToDto(result.Value!))
            : Result<HealingRuleDto>.Failure(result.Error!);
    }

    public async Task<Result<HealingRuleDto>> RejectRuleAsync(string ruleId, string rejectedBy, string reason, CancellationToken ct = default)
    {
        var result = await _reviewService.RejectRuleAsync(ruleId, rejectedBy, reason, ct);
        return result.IsSuccess
            ? Result<HealingRuleDto>.Success(MapToDto(result.Value!))
            : Result<HealingRuleDto>.Failure(result.Error!);
    }

    public async Task<IReadOnlyList<ReviewQueueEntryDto>> GetReviewQueueAsync(CancellationToken ct = default)
    {
        // Passes null as the interface filter. Only the preview content is copied, and it stays
        // null when an entry has no preview.
        var pending = await _reviewQueue.GetPendingAsync(null, ct);
        return pending.Select(e => new ReviewQueueEntryDto
        {
            RuleId = e.RuleId,
            Severity = e.Severity,
            InterfaceId = e.InterfaceId,
            DeviationDescription = e.DeviationSummary,
            BeforePreview = e.BeforePreview?.Content,
            AfterPreview = e.AfterPreview?.Content,
            ProposedAt = e.CreatedAt,
        }).ToList();
    }

    public async Task<IReadOnlyList<HealingAuditRecordDto>> GetAuditTrailAsync(HealingAuditQuery query, CancellationToken ct = default)
    {
        var records = await _auditService.QueryAsync(query, ct);
        // Records with no actor are reported with the actor "system", and the details pass through
        // as the stored JSON text.
        return records.Select(r => new HealingAuditRecordDto
        {
            Id = r.Id,
            RuleId = r.RuleId,
            Action = r.Action,
            Actor = r.Actor ?? "system",
            Timestamp = r.Timestamp,
            Details = r.DetailsJson,
        }).ToList();
    }

    public Task<IReadOnlyList<CircuitBreakerStatusDto>> GetCircuitBreakersAsync(CancellationToken ct = default)
    {
        return Task.FromResult<IReadOnlyList<CircuitBreakerStatusDto>>(Array.Empty<CircuitBreakerStatusDto>());
    }

    public Task<Result<CircuitBreakerStatusDto>> ResetCircuitBreakerAsync(string interfaceId, CancellationToken ct = default)
    {
        return Task.FromResult(Result<CircuitBreakerStatusDto>.Success(new CircuitBreakerStatusDto
        {
            InterfaceId = interfaceId,
            State = "HalfOpen",
            FailureCount = 0,
        }));
    }

    /// <summary>
    /// The count reported as messages healed is the rule's MonitoringPassCount. Other model fields,
    /// such as the fingerprint key, priority and expiry, are not copied into the DTO.
    /// </summary>
    private static HealingRuleDto MapToDto(HealingRule rule)
    {
        return new HealingRuleDto
        {
            Id = rule.Id,
            InterfaceId = rule.InterfaceId,
            RuleType = rule.RuleType,
            State = rule.State,
            DefinitionJson = rule.RuleDefinitionJson,
            Description = rule.Description,
            CreatedAt = rule.CreatedAt,
            ApprovedBy = rule.ApprovedBy,
            ApprovedAt = rule.ApprovedAt,
            MessagesHealed = rule.MonitoringPassCount,
        };
    }
}
