namespace Belrorex.Loft.Metrics;

/// <summary>
/// Coalesces per-message metric increments into bulk SQLite writes, so the
/// processing path enqueues non-blocking and one transaction flushes a whole
/// batch instead of one UPSERT per file per minute bucket.
/// </summary>
public interface IBatchingMetricsWriter : IAsyncDisposable
{
    /// <summary>
    /// Queues a success datapoint for bulk persist. Never blocks and never
    /// performs I/O; safe to call on the file-processing hot path.
    /// </summary>
    void EnqueueSuccess(string filePath, string? messageType, string? interfaceId);

    /// <summary>
    /// Queues an error datapoint for bulk persist. Never blocks and never
    /// performs I/O; safe to call on the file-processing hot path.
    /// </summary>
    void EnqueueError(string filePath, int errorCount, string? messageType, string? interfaceId);

    /// <summary>
    /// Persists everything queued so far in as few transactions as possible
    /// and completes once the writer has drained to idle.
    /// </summary>
    Task FlushAsync(CancellationToken ct);

    /// <summary>
    /// Datapoints queued but not yet persisted. Zero, not null, when idle.
    /// </summary>
    int PendingCount { get; }
}
