using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Belrorex.Loft.Metrics;

/// <summary>
/// Background implementation of IBatchingMetricsWriter that buffers metric writes
/// and flushes them periodically (every 1s or 100 records, whichever first) to reduce
/// SQLite contention during high-volume periods (e.g., 1000 files in 5 seconds).
/// </summary>
public sealed class BatchingMetricsWriter : IBatchingMetricsWriter, IAsyncDisposable
{
    private readonly SqliteLoftMetricsStore _store;
    /// <summary>
    /// Writers enqueue without taking a lock. Only a flush holding _flushLock drains the queue, so
    /// every record is written by exactly one batch.
    /// </summary>
    private readonly ConcurrentQueue<MetricRecord> _buffer = new();
    private readonly int _batchSizeThreshold;
    private readonly Timer _flushTimer;
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    private bool _disposed;

    public BatchingMetricsWriter(
        SqliteLoftMetricsStore store,
        int flushIntervalMs = 1000,
        int batchSizeThreshold = 100)
    {
        _store = store;
        _batchSizeThreshold = batchSizeThreshold;
        // The first tick fires after one interval and then repeats. Callbacks run on thread-pool
        // threads and can overlap a size-triggered flush.
        _flushTimer = new Timer(OnTimerFlush, null, flushIntervalMs, flushIntervalMs);
    }

    /// <summary>Enqueue a successful ingestion record. Returns immediately (non-blocking).</summary>
    public void EnqueueSuccess(string filePath, string messageType, string interfaceId)
    {
        _buffer.Enqueue(new MetricRecord(filePath, messageType, interfaceId, false, 0));
        // The count is checked after the enqueue, so the record just added is included. With a
        // threshold of 100, the hundredth pending record starts a flush.
        if (_buffer.Count >= _batchSizeThreshold)
        {
            // Fire and forget—don't block the caller
            _ = FlushAsync();
        }
    }

    /// <summary>Enqueue an error ingestion record. Returns immediately (non-blocking).</summary>
    public void EnqueueError(string filePath, int errorCount, string messageType, string interfaceId)
    {
        _buffer.Enqueue(new MetricRecord(filePath, messageType, interfaceId, true, errorCount));
        if (_buffer.Count >= _batchSizeThreshold)
        {
            // Fire and forget—don't block the caller
            _ = FlushAsync();
        }
    }

    /// <summary>The current number of records waiting to be flushed.</summary>
    public int PendingCount => _buffer.Count;

    /// <summary>Flush all buffered records to SQLite.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        // This is a cheap early exit taken before the lock. The queue is checked again under the
        // lock because another flush may have emptied it meanwhile.
        if (_buffer.IsEmpty)
            return;

        await _flushLock.WaitAsync(ct);
        try
        {
            var records = new List<MetricRecord>();
            while (_buffer.TryDequeue(out var record))
                records.Add(record);

            if (records.Count == 0)
                return;

            // Records drained in this pass are only in this list. If WriteBatchAsync throws, they
            // are put back on the queue for a later flush.
            try
            {
                await _store.WriteBatchAsync(records, ct);
            }
            catch
            {
                foreach (var record in records)
                    _buffer.Enqueue(record);
                throw;
            }
        }
        finally
        {
            _flushLock.Release();
        }
    }

    // Timer callback—fire unobserved flush
    private void OnTimerFlush(object? state)
    {
        // _disposed is a plain field and is not read under a lock. A tick already in flight can
        // still start a flush during disposal, which is serialised by _flushLock.
        if (_disposed || _buffer.IsEmpty)
            return;

        _ = FlushAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;
        // The timer is stopped before the final flush so no new tick queues work behind it. The
        // semaphore is disposed only after that flush completes.
        await _flushTimer.DisposeAsync();

        // Final flush on shutdown
        await FlushAsync();
        await _flushLock.WaitAsync();
        _flushLock.Dispose();
    }
}
