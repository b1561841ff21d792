using System.Collections.Concurrent;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Thread-safe queue for pending remediation fingerprints.
/// </summary>
public sealed class RemediationQueueService
{
    // Priority comparer: higher RemediationPriority first, then FIFO
    private readonly SortedSet<RemediationQueueItem> _queue;
    private readonly object _lock = new();

    public RemediationQueueService()
    {
        // The comparer must never return 0 for distinct items, or SortedSet treats them as equal
        // and drops the second.
        _queue = new SortedSet<RemediationQueueItem>(QueueItemComparer.Instance);
    }

    /// <summary>
    /// Enqueues a fingerprint for LLM remediation.
    /// </summary>
    /// <param name="fingerprint">The deviation fingerprint to remediate.</param>
    /// <param name="context">Config context prepared by the snapshot/context builders.</param>
    public Task EnqueueAsync(DeviationFingerprint fingerprint, RemediationContext context, CancellationToken ct = default)
    {
        var item = new RemediationQueueItem { Fingerprint = fingerprint, Context = context, EnqueuedAt = DateTime.UtcNow };
        // The full item is the set key, so the same fingerprint enqueued twice at different
        // instants is kept twice; an exact duplicate on all three keys is silently dropped.
        lock (_lock) _queue.Add(item);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the next item without blocking (null if empty).
    /// </summary>
    public Task<RemediationQueueItem?> DequeueAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (_queue.Count == 0) return Task.FromResult<RemediationQueueItem?>(null);
            // Min is the highest-priority, oldest item because the comparer sorts descending by
            // priority.
            var item = _queue.Min!;
            _queue.Remove(item);
            return Task.FromResult<RemediationQueueItem?>(item);
        }
    }

    /// <summary>
    /// Peeks at the queue for batch remediation: returns all items for the same InterfaceId+DeviationType.
    /// </summary>
    public IReadOnlyList<RemediationQueueItem> GetBatch(string interfaceId, DeviationType type)
    {
        lock (_lock)
        {
            // Only copies matching items; nothing is removed, so a later dequeue still returns
            // each of them.
            return _queue
                .Where(i => i.Fingerprint.InterfaceId == interfaceId && i.Fingerprint.Type == type)
                .ToList();
        }
    }

    public int Count { get { lock (_lock) return _queue.Count; } }

    private sealed class QueueItemComparer : IComparer<RemediationQueueItem>
    {
        public static readonly QueueItemComparer Instance = new();

        public int Compare(RemediationQueueItem? x, RemediationQueueItem? y)
        {
            if (x is null && y is null) return 0;
            // Nulls sort after every item, so they never reach Min ahead of real work.
            if (x is null) return 1;
            if (y is null) return -1;

            // Higher priority first
            var pri = y.Priority.CompareTo(x.Priority);
            if (pri != 0) return pri;

            // FIFO for equal priority
            var time = x.EnqueuedAt.CompareTo(y.EnqueuedAt);
            // Ties on EnqueuedAt are common when items arrive within one clock tick, hence the key
            // tie-break.
            if (time != 0) return time;

            // Tie-break on fingerprint key
            return string.Compare(x.Fingerprint.FingerprintKey, y.Fingerprint.FingerprintKey, StringComparison.Ordinal);
        }
    }
}
