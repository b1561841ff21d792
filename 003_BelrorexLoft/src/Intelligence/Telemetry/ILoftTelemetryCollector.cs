using Belrorex.Core;
using Belrorex.Core.Domain.DeIdentification;
using Belrorex.Loft.Intelligence.Models;

namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// Collects de-identified telemetry from Loft's HL7 processing pipeline.
/// </summary>
/// <remarks>
/// THREAD-SAFETY: Implementations must be safe for concurrent calls.
/// </remarks>
public interface ILoftTelemetryCollector
{
    /// <summary>
    /// Extracts interface and structural telemetry from one HL7 message.
    /// </summary>
    /// <param name="hl7Message">Raw HL7 message content.</param>
    /// <param name="interfaceId">Loft interface identifier for the message source.</param>
    /// <param name="validationResults">Optional validation outcomes for the same message.</param>
    /// <param name="deviations">Optional classified deviations for the same message.</param>
    Task<Result<Unit>> CollectFromMessageAsync(
        string hl7Message,
        string interfaceId,
        IReadOnlyList<ValidationPatternRecord>? validationResults = null,
        IReadOnlyList<DeviationRecord>? deviations = null);

    /// <summary>
    /// Flushes the accumulated telemetry batch when at least one record is staged.
    /// </summary>
    Task<Result<int>> FlushBatchAsync();

    /// <summary>Gets the number of staged records pending client-side batch aggregation.</summary>
    int CurrentBatchSize { get; }

    /// <summary>Gets or sets the record count threshold that triggers automatic flush.</summary>
    int BatchSizeThreshold { get; set; }
}
