using System.Collections.Concurrent;
using Belrorex.Migrate.Reconciliation;

namespace Belrorex.Migrate.Resume;

/// <summary>
/// Pipeline-side observer that aggregates per-resource emission events, batches them by the configured
/// batch size, and persists progress to an <see cref="IExportCheckpoint"/>. Shared state across writer
/// workers is guarded with locks; checkpoint I/O is dispatched off-path so workers don't
/// stall on disk writes.
/// </summary>
public sealed class CheckpointingBatchObserver : IBatchEmissionObserver, IAsyncDisposable
{
    /// <summary>
    /// Emissions for one view not yet handed to a persist. The count is changed only under a lock
    /// on this instance.
    /// </summary>
    private sealed class ViewProgress
    {
        public long UncommittedCount;
    }

    private readonly IExportCheckpoint _checkpoint;
    private readonly string _outputDirectory;
    private readonly int _batchSize;
    private readonly ConcurrentDictionary<string, ViewProgress> _byView = new(StringComparer.Ordinal);
    private readonly object _pendingLock = new();
    private readonly List<Task> _pendingPersists = new();
    private bool _disposed;

    /// <summary>
    /// Build an observer that batches at the given size and persists to the given checkpoint with file I/O
    /// rooted at the given output directory.
    /// </summary>
    public CheckpointingBatchObserver(IExportCheckpoint checkpoint, string outputDirectory, int batchSize)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        if (batchSize <= 0) throw new ArgumentOutOfRangeException(nameof(batchSize), batchSize, "Batch size must be positive.");
        _checkpoint = checkpoint;
        _outputDirectory = outputDirectory;
        _batchSize = batchSize;
    }

    /// <inheritdoc />
    public void OnResourceEmitted(string sourceView)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceView);
        if (_disposed) return;

        // GetOrAdd stores only one instance per view, so all workers lock the same object.
        var progress = _byView.GetOrAdd(sourceView, _ => new ViewProgress());
        bool batchReady;
        lock (progress)
        {
            progress.UncommittedCount++;
            batchReady = progress.UncommittedCount >= _batchSize;
            // The batch size is subtracted rather than the count reset. With batch size 1000, the
            // 1000th emission queues 1000 rows and the count returns to 0.
            if (batchReady) progress.UncommittedCount -= _batchSize;
        }
        if (batchReady)
        {
            // This is not awaited, so workers do not wait on checkpoint I/O. The task is kept so
            // FlushAsync can wait for it.
            var task = PersistBatchAsync(sourceView, _batchSize);
            lock (_pendingLock) { _pendingPersists.Add(task); }
        }
    }

    /// <summary>Drain pending checkpoint persistence and push partial batches to disk.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        Task[] pending;
        // The list is swapped under the lock, so persists queued during the await belong to the
        // next flush.
        lock (_pendingLock) { pending = _pendingPersists.ToArray(); _pendingPersists.Clear(); }
        if (pending.Length > 0)
        {
            try { await Task.WhenAll(pending).ConfigureAwait(false); }
            catch { }
        }

        foreach (var (sourceView, progress) in _byView)
        {
            long remaining;
            // Reading and zeroing under one lock means a racing emission is counted in exactly one
            // batch.
            lock (progress) { remaining = progress.UncommittedCount; progress.UncommittedCount = 0; }
            if (remaining > 0)
            {
                // Unlike full batches, failures here propagate to the caller.
                await _checkpoint.RecordBatchCompleteAsync(_outputDirectory, sourceView, remaining, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>Mark a view as fully exported in the underlying checkpoint.</summary>
    public async Task MarkViewCompleteAsync(string sourceView, CancellationToken cancellationToken = default)
    {
        await _checkpoint.MarkViewCompleteAsync(_outputDirectory, sourceView, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Flush remaining state and stop accepting new events.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // CancellationToken.None lets disposal always drain. Emissions arriving after _disposed is
        // set are ignored.
        await FlushAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private async Task PersistBatchAsync(string sourceView, long rowsAdded)
    {
        try
        {
            await _checkpoint.RecordBatchCompleteAsync(_outputDirectory, sourceView, rowsAdded, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch { }
    }
}
