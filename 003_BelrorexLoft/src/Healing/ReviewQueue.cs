/*
 * Thin pass-through over the repository for the review queue: it lists pending entries, optionally
 * filtered by interface id, adds an entry, and removes entries by rule id.
 */
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

public sealed class ReviewQueue(IHealingReviewRepository repository) : IReviewQueue
{
    public Task<IReadOnlyList<ReviewQueueEntry>> GetPendingAsync(string? interfaceId = null, CancellationToken ct = default)
        => repository.GetPendingAsync(interfaceId, ct);

    public Task EnqueueAsync(ReviewQueueEntry entry, CancellationToken ct = default)
        => repository.EnqueueAsync(entry, ct);

    public Task RemoveAsync(string ruleId, CancellationToken ct = default)
        => repository.RemoveFromQueueAsync(ruleId, ct);
}
