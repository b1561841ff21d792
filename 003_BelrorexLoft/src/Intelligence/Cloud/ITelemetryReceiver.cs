using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Receives and validates telemetry batches from client installations.
/// </summary>
public interface ITelemetryReceiver
{
    /// <summary>Receives and validates a telemetry batch.</summary>
    /// <param name="batch">The telemetry batch to receive.</param>
    /// <param name="apiKey">Optional API key from the request header for validation.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<BatchValidationResult> ReceiveBatchAsync(
        TelemetryBatchPayload batch,
        string? apiKey = null,
        CancellationToken ct = default);
}
