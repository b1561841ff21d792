using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Manages the queue of proposed healing rules awaiting human approval.
/// </summary>
public interface IReviewQueue
{
    /// <summary>
    /// When interfaceId is null, pending entries across all interfaces are returned.
    /// </summary>
    Task<IReadOnlyList<ReviewQueueEntry>> GetPendingAsync(string? interfaceId = null, CancellationToken ct = default);
    Task EnqueueAsync(ReviewQueueEntry entry, CancellationToken ct = default);
    /// <summary>
    /// Takes a rule out of the queue by rule id.
    /// </summary>
    Task RemoveAsync(string ruleId, CancellationToken ct = default);
}
