/*
 * Stores stage events in memory, grouping them per message by interface id and control id so each
 * message's lifecycle can be looked up or listed. Recording merges an event into its group,
 * keeping one event per stage ordered by observation time, then may run an eviction sweep inline.
 * Reads copy the event list under the entry's own lock, so callers get snapshots that later
 * records leave unchanged. Sweeps run at most once per interval and drop groups whose newest event
 * is older than the retention window.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Correlation;

namespace Belrorex.Loft.Stages;

/// <summary>
/// In-memory <see cref="IStageCorrelator"/>. Keyed by (interfaceId, controlId).
/// </summary>
public sealed class InMemoryStageCorrelator : IStageCorrelator
{
    private readonly ConcurrentDictionary<LifecycleKey, LifecycleEntry> _lifecycles = new();
    private readonly object _evictionLock = new();
    private readonly TimeSpan _retention;
    private readonly TimeSpan _evictionInterval;
    private readonly ILogger<InMemoryStageCorrelator> _logger;
    /// <summary>
    /// Earliest time the next sweep may run; it is read without a lock as a cheap check, then
    /// rechecked and advanced under _evictionLock.
    /// </summary>
    private DateTimeOffset _nextEvictionAt;

    /// <summary>
    /// Uses a 24-hour retention and a 5-minute sweep interval.
    /// </summary>
    public InMemoryStageCorrelator(ILogger<InMemoryStageCorrelator> logger)
        : this(logger, TimeSpan.FromHours(24))
    {
    }

    public InMemoryStageCorrelator(ILogger<InMemoryStageCorrelator> logger, TimeSpan retention)
        : this(logger, retention, TimeSpan.FromMinutes(5))
    {
    }

    public InMemoryStageCorrelator(
        ILogger<InMemoryStageCorrelator> logger,
        TimeSpan retention,
        TimeSpan evictionInterval)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _retention = retention;
        _evictionInterval = evictionInterval;
        _nextEvictionAt = DateTimeOffset.UtcNow + evictionInterval;
    }

    public ValueTask RecordAsync(StageEvent evt, CancellationToken ct = default)
    {
        if (evt is null) throw new ArgumentNullException(nameof(evt));

        // Events without a ControlId cannot be grouped, so they are logged at debug level and
        // dropped.
        var key = evt.CorrelationKey.ControlId;
        if (string.IsNullOrEmpty(key))
        {
            _logger.LogDebug(
                "StageEvent skipped (no ControlId): {Source} {Stage} on {Interface}",
                evt.SourceType, evt.Stage, evt.InterfaceId);
            return ValueTask.CompletedTask;
        }

        var lifecycleKey = new LifecycleKey(evt.InterfaceId, key);

        // The update delegate changes the shared entry in place under its SyncRoot because List is
        // not thread-safe. The entry's CorrelationKey comes from the first event recorded for the
        // key.
        _lifecycles.AddOrUpdate(
            lifecycleKey,
            _ => new LifecycleEntry(evt.CorrelationKey, new List<StageEvent> { evt }),
            (_, existing) =>
            {
                lock (existing.SyncRoot)
                {
                    // A repeated stage replaces the earlier event rather than adding a second one.
                    // For example, two events with the same Stage leave one slot, holding the one
                    // recorded last.
                    var idx = existing.Events.FindIndex(e => e.Stage == evt.Stage);
                    if (idx >= 0)
                    {
                        existing.Events[idx] = evt;
                    }
                    else
                    {
                        existing.Events.Add(evt);
                    }
                    // Sorting after every change keeps the last element the newest by ObservedAt,
                    // which EvictExpired relies on.
                    existing.Events.Sort((a, b) => a.ObservedAt.CompareTo(b.ObservedAt));
                }
                return existing;
            });

        // Eviction runs only on writes, so nothing is evicted while no events are recorded.
        EvictExpired();
        return ValueTask.CompletedTask;
    }

    public ValueTask<MessageLifecycle?> GetAsync(
        string interfaceId,
        string controlId,
        CancellationToken ct = default)
    {
        var key = new LifecycleKey(interfaceId, controlId);
        if (!_lifecycles.TryGetValue(key, out var entry))
        {
            return ValueTask.FromResult<MessageLifecycle?>(null);
        }
        lock (entry.SyncRoot)
        {
            var snap = entry.Events.ToArray();
            return ValueTask.FromResult<MessageLifecycle?>(
                new MessageLifecycle(entry.Key, interfaceId, snap));
        }
    }

#pragma warning disable CS1998
    /// <summary>
    /// Each lifecycle is a snapshot taken as it is reached. The dictionary walk does not block
    /// writers. Interface ids are matched with ordinal comparison.
    /// </summary>
    public async IAsyncEnumerable<MessageLifecycle> EnumerateAsync(
        string interfaceId,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        foreach (var (lifecycleKey, entry) in _lifecycles)
        {
            if (ct.IsCancellationRequested) yield break;
            if (!string.Equals(lifecycleKey.InterfaceId, interfaceId, StringComparison.Ordinal))
                continue;

            StageEvent[] snap;
            lock (entry.SyncRoot)
            {
                snap = entry.Events.ToArray();
            }
            yield return new MessageLifecycle(entry.Key, interfaceId, snap);
        }
    }
#pragma warning restore CS1998

    private void EvictExpired()
    {
        var now = DateTimeOffset.UtcNow;
        if (now < _nextEvictionAt) return;
        // Concurrent callers skip the sweep instead of waiting, so only one thread sweeps at a
        // time.
        if (!Monitor.TryEnter(_evictionLock)) return;
        try
        {
            // Another thread may have just finished a sweep and moved the next time forward.
            if (now < _nextEvictionAt) return;
            _nextEvictionAt = now + _evictionInterval;

            var cutoff = now - _retention;
            foreach (var (lifecycleKey, entry) in _lifecycles)
            {
                bool allOld;
                lock (entry.SyncRoot)
                {
                    // For example, with 24h retention and now at 12:00, the cutoff is 12:00 the
                    // previous day. A group whose newest event was observed at 11:59 that day is
                    // removed, while one at 12:01 is kept.
                    allOld = entry.Events.Count > 0 &&
                             entry.Events[^1].ObservedAt < cutoff;
                }
                if (allOld)
                {
                    _lifecycles.TryRemove(lifecycleKey, out _);
                }
            }
        }
        finally
        {
            Monitor.Exit(_evictionLock);
        }
    }

    private readonly record struct LifecycleKey(string InterfaceId, string ControlId);

    private sealed class LifecycleEntry
    {
        public LifecycleEntry(CorrelationKey key, List<StageEvent> events)
        {
            Key = key;
            Events = events;
        }

        public CorrelationKey Key { get; }
        public List<StageEvent> Events { get; }
        /// <summary>
        /// Per-entry lock; every read and write of Events takes it.
        /// </summary>
        public object SyncRoot { get; } = new();
    }
}
