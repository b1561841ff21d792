namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// Represents a single telemetry event staged locally before transmission.
/// </summary>
public record StagedTelemetryRecord
{
    /// <summary>Unique identifier of the staged record.</summary>
    public required string Id { get; init; }

    /// <summary>Batch this record belongs to.</summary>
    public required string BatchId { get; init; }

    /// <summary>
    /// Type discriminator for the telemetry event.
    /// </summary>
    public required string TelemetryType { get; init; }

    /// <summary>JSON-serialised payload — the actual telemetry content.</summary>
    public required string PayloadJson { get; init; }

    /// <summary>UTC timestamp when the event was staged.</summary>
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>UTC timestamp when this record was successfully sent. Null = pending.</summary>
    public DateTimeOffset? SentAt { get; init; }

    /// <summary>Number of send attempts.</summary>
    public int SendAttempts { get; init; }

    /// <summary>Error message from the last failed attempt, if any.</summary>
    public string? LastError { get; init; }
}
