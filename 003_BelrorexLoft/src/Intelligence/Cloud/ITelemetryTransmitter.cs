namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Background service that transmits batched telemetry to the cloud endpoint.
/// Implements exponential backoff on failure.
/// </summary>
public interface ITelemetryTransmitter
{
    /// <summary>
    /// Transmits pending telemetry batches from the outbox.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    Task TransmitPendingAsync(CancellationToken ct = default);
}
