/*
 * Holds one received telemetry batch as stored: its identifiers, version, arrival time, raw JSON
 * payload and a validation status string.
 */
namespace Belrorex.Loft.Intelligence.Cloud.Models;

public record TelemetryInboxRecord
{
    public required string Id { get; init; }
    public required string InstallationId { get; init; }
    public required string BatchId { get; init; }
    public required string LoftVersion { get; init; }
    public required DateTime ReceivedAt { get; init; }
    /// <summary>
    /// The only optional timestamp; left null when not set.
    /// </summary>
    public DateTime? ProcessedAt { get; init; }
    public required string PayloadJson { get; init; }
    public required string ValidationStatus { get; init; }
}
