using Belrorex.Core;
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Service for querying and managing healing rules from the UI.
/// </summary>
public interface IHealingRuleService
{
    /// <summary>
    /// Gets a flat list of all healing rules, optionally filtered by query parameters.
    /// </summary>
    Task<IReadOnlyList<HealingRuleDto>> GetRulesAsync(HealingRuleQuery query, CancellationToken ct = default);

    /// <summary>
    /// Gets a single healing rule by ID, including audit history.
    /// </summary>
    Task<HealingRuleDto?> GetRuleAsync(string ruleId, CancellationToken ct = default);

    /// <summary>
    /// Approves a proposed healing rule for deployment.
    /// </summary>
    Task<Result<HealingRuleDto>> ApproveRuleAsync(string ruleId, string? approvedBy, CancellationToken ct = default);

    /// <summary>
    /// Rejects a proposed healing rule, removing it from the queue.
    /// </summary>
    Task<Result<HealingRuleDto>> RejectRuleAsync(string ruleId, string? rejectedBy, string? reason, CancellationToken ct = default);

    /// <summary>
    /// Gets all pending healing rules in the review queue.
    /// </summary>
    Task<IReadOnlyList<ReviewQueueEntryDto>> GetReviewQueueAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets the audit trail of all healing actions, optionally filtered.
    /// </summary>
    Task<IReadOnlyList<HealingAuditRecordDto>> GetAuditTrailAsync(HealingAuditQuery query, CancellationToken ct = default);

    /// <summary>
    /// Gets circuit breaker status for all interfaces.
    /// </summary>
    Task<IReadOnlyList<CircuitBreakerStatusDto>> GetCircuitBreakersAsync(CancellationToken ct = default);

    /// <summary>
    /// Resets a circuit breaker for a specific interface.
    /// </summary>
    Task<Result<CircuitBreakerStatusDto>> ResetCircuitBreakerAsync(string interfaceId, CancellationToken ct = default);
}
