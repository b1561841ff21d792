/*
 * Persists the review side of healing: rule records and their state, messages buffered per rule
 * with cutoff-based expiry, original message content by message ID, audit records, and the pending
 * review queue. Most members are keyed by rule ID, while the pending query can narrow by
 * interface. CircuitBreaker calls GetRuleAsync only to read the rule's InterfaceId and falls back
 * to an empty string when it returns null.
 */
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Repository for healing review lifecycle: proposed rules, buffered messages,
/// review queue, and audit trail.
/// </summary>
public interface IHealingReviewRepository
{
    Task InitializeAsync(CancellationToken ct = default);

    Task SaveRuleAsync(HealingRule rule, CancellationToken ct = default);
    Task<HealingRule?> GetRuleAsync(string ruleId, CancellationToken ct = default);
    Task UpdateRuleStateAsync(string ruleId, HealingRuleState state, string? approvedBy = null, CancellationToken ct = default);
    Task UpdateRuleDefinitionAsync(string ruleId, string newDefinition, CancellationToken ct = default);

    Task BufferMessageAsync(string ruleId, string messageId, string content, DateTime receivedAt, CancellationToken ct = default);
    Task<IReadOnlyList<BufferedMessage>> GetBufferedMessagesAsync(string ruleId, CancellationToken ct = default);
    Task ClearBufferAsync(string ruleId, CancellationToken ct = default);
    Task<int> GetBufferCountAsync(string ruleId, CancellationToken ct = default);

    /// <summary>
    /// Both expiry members take the cutoff from the caller, so reading expired messages and then
    /// removing them with the same cutoff covers the same set.
    /// </summary>
    Task<IReadOnlyList<BufferedMessage>> GetExpiredMessagesAsync(string ruleId, DateTime cutoff, CancellationToken ct = default);
    Task RemoveExpiredMessagesAsync(string ruleId, DateTime cutoff, CancellationToken ct = default);

    /// <summary>
    /// Originals are keyed by message ID alone, not by rule, and GetOriginalAsync returns null when
    /// none was saved.
    /// </summary>
    Task SaveOriginalAsync(string messageId, string content, DateTime receivedAt, CancellationToken ct = default);
    Task<string?> GetOriginalAsync(string messageId, CancellationToken ct = default);

    Task InsertAuditAsync(HealingAuditRecord record, CancellationToken ct = default);
    Task<IReadOnlyList<HealingAuditRecord>> QueryAuditAsync(HealingAuditQuery query, CancellationToken ct = default);

    Task EnqueueAsync(ReviewQueueEntry entry, CancellationToken ct = default);
    Task<IReadOnlyList<ReviewQueueEntry>> GetPendingAsync(string? interfaceId = null, CancellationToken ct = default);
    Task RemoveFromQueueAsync(string ruleId, CancellationToken ct = default);
}
