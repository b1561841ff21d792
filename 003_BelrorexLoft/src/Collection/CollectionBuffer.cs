namespace Belrorex.Loft.Collection;

/// <summary>
/// A deliberately small bounded buffer between polling and machine sampling. The implementation
/// is intentionally independent of acquisition and web infrastructure, so every loss path can be
/// proven without touching adapters or a console.
///
/// The default is drop-oldest. A just-observed sample is normally more valuable to an operator than
/// an old one. <see cref="BackpressureMode.DropNewest"/> remains available for producers where the
/// first accepted record must be preserved.
/// </summary>
public sealed class CollectionBuffer<T>
{
    private readonly Queue<T> _queue;
    private readonly int _capacity;
    private readonly BackpressureMode _mode;
    private readonly ICollectionClock _clock;
    private readonly object _gate = new();

    /// <summary>
    /// Counts every offer, accepted or not, so the enqueued total minus dropped gives the number of
    /// items that ever entered the queue.
    /// </summary>
    private long _enqueued;
    private long _dropped;
    /// <summary>
    /// Largest queue length seen, which never exceeds capacity because eviction keeps the count at
    /// capacity.
    /// </summary>
    private int _highWaterMark;
    private DateTimeOffset? _firstDropAt;
    private DateTimeOffset? _lastDropAt;

    public CollectionBuffer(int capacity, BackpressureMode mode, ICollectionClock clock)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity),
                "A collection buffer must be bounded. An unbounded buffer moves the failure from lost telemetry to a dead host.");

        _capacity = capacity;
        _mode = mode;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _queue = new Queue<T>(capacity);
    }

    /// <summary>
    /// A full buffer applies the configured policy and records one drop: the rejected item for
    /// DropNewest, the evicted oldest item for DropOldest.
    /// </summary>
    public bool TryEnqueue(T item)
    {
        // One lock guards the queue and all counters, so State never sees a count that disagrees
        // with the queue.
        lock (_gate)
        {
            _enqueued++;

            if (_queue.Count < _capacity)
            {
                _queue.Enqueue(item);
                _highWaterMark = Math.Max(_highWaterMark, _queue.Count);
                return true;
            }

            // A drop is recorded in both modes: DropNewest loses the new item and DropOldest loses
            // the head, so each rejected offer counts once.
            RecordDrop();

            if (_mode == BackpressureMode.DropNewest)
                return false;

            // Dequeue before enqueue keeps the count at capacity; with capacity 1 the new item
            // replaces the only one.
            _queue.Dequeue();
            _queue.Enqueue(item);
            // False here means something was lost even though the new item is now queued.
            return false;
        }
    }

    public IReadOnlyList<T> Drain(int max)
    {
        // A zero or negative max returns an empty list without taking the lock.
        if (max <= 0)
            return Array.Empty<T>();

        lock (_gate)
        {
            // Drains at most what is queued, so a max of 100 against 3 items returns 3.
            var count = Math.Min(max, _queue.Count);
            var drained = new List<T>(count);
            for (var i = 0; i < count; i++)
                drained.Add(_queue.Dequeue());

            return drained;
        }
    }

    /// <summary>
    /// Returns one internally consistent record of the buffer's counters, taken under the lock.
    /// </summary>
    public CollectionBufferState State()
    {
        lock (_gate)
        {
            return new CollectionBufferState(_capacity, _queue.Count, _enqueued, _dropped,
                _highWaterMark, _firstDropAt, _lastDropAt);
        }
    }

    private void RecordDrop()
    {
        _dropped++;
        var now = _clock.UtcNow;
        // Set only on the first drop; later drops move only the last-drop time.
        _firstDropAt ??= now;
        _lastDropAt = now;
    }
}
