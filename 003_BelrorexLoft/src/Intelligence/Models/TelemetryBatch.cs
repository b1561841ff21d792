namespace Belrorex.Loft.Intelligence.Models;

/// <summary>
/// Telemetry batch containing de-identified records from L1-L2 hubs.
/// Each record contains machine observation, human action, and optional feedback.
/// </summary>
public record TelemetryBatch
{
    public required string BatchId { get; init; }
    public required string InstallationId { get; init; }
    public required string LoftVersion { get; init; }
    public required DateTimeOffset TimestampStart { get; init; }
    public required DateTimeOffset TimestampEnd { get; init; }
    /// <summary>
    /// MessageCount is set separately from Records, so it need not equal Records.Count; nothing
    /// here checks it.
    /// </summary>
    public required int MessageCount { get; init; }
    public required IReadOnlyList<TelemetryRecord> Records { get; init; }
}
