using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Manages the local outbox queue for telemetry batches awaiting transmission.
/// </summary>
public interface ITelemetryOutbox
{
    /// <summary>
    /// Retrieves the next batch to transmit from the outbox.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The next telemetry batch, or null if outbox is empty.</returns>
    Task<TelemetryBatchPayload?> GetNextBatchAsync(CancellationToken ct = default);

    /// <summary>
    /// Marks a batch as successfully transmitted.
    /// </summary>
    /// <param name="batchId">The batch ID to mark as sent.</param>
    /// <param name="ct">Cancellation token.</param>
    Task MarkSentAsync(string batchId, CancellationToken ct = default);

    /// <summary>
    /// Records a transmission failure for a batch.
    /// </summary>
    /// <param name="batchId">The batch ID that failed.</param>
    /// <param name="error">The error message.</param>
    /// <param name="ct">Cancellation token.</param>
    Task RecordFailureAsync(string batchId, string error, CancellationToken ct = default);

    /// <summary>
    /// Gets the number of pending batches in the outbox.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Count of pending batches.</returns>
    Task<int> GetPendingCountAsync(CancellationToken ct = default);

    /// <summary>
    /// Purges all pending telemetry records from the outbox. Used when consent is revoked.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The number of records purged.</returns>
    Task<int> PurgeAllAsync(CancellationToken ct = default);
}
