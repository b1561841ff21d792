namespace Belrorex.Loft.Intelligence;

public sealed class RemediationRateLimiter : IRemediationRateLimiter
{
    private readonly int _maxCallsPerHour;
    private readonly TimeSpan _window;
    private readonly Dictionary<string, Queue<DateTime>> _callLog = new();
    private readonly object _lock = new();

    /// <summary>
    /// <paramref name="maxCallsPerHour"/> — total successful remediations allowed per interface per hour.
    /// Default is 10. The (max+1)th call for an interface within the window returns false.
    /// </summary>
    public RemediationRateLimiter(int maxCallsPerHour = 10)
    {
        _maxCallsPerHour = maxCallsPerHour;
        _window = TimeSpan.FromHours(1);
    }

    public bool TryConsume(string interfaceId)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var queue = GetOrCreateQueue(interfaceId);
            Evict(queue, now);
            // Allow up to _maxCallsPerHour calls; deny the (max+1)th call.
            if (queue.Count >= _maxCallsPerHour) return false;
            queue.Enqueue(now);
            return true;
        }
    }

    public int GetRemainingCapacity(string interfaceId)
    {
        lock (_lock)
        {
            var queue = GetOrCreateQueue(interfaceId);
            Evict(queue, DateTime.UtcNow);
            // Clamped because a lowered limit is never below the logged count here, but Math.Max
            // keeps the result non-negative anyway.
            return Math.Max(0, _maxCallsPerHour - queue.Count);
        }
    }

    private Queue<DateTime> GetOrCreateQueue(string interfaceId)
    {
        if (!_callLog.TryGetValue(interfaceId, out var queue))
        {
            queue = new Queue<DateTime>();
            // Queues are never removed, so one empty queue stays per interface ever seen.
            _callLog[interfaceId] = queue;
        }
        return queue;
    }

    private void Evict(Queue<DateTime> queue, DateTime now)
    {
        var cutoff = now - _window;
        // An entry exactly one hour old is evicted, so it no longer counts against the limit.
        while (queue.Count > 0 && queue.Peek() <= cutoff)
            queue.Dequeue();
    }
}
