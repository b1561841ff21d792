namespace Belrorex.Loft.Correlation;

/// <summary>
/// Correlation service for linking messages across interfaces.
/// </summary>
public interface ICorrelationService
{
    /// <summary>
    /// Traces a patient's journey across all interfaces chronologically.
    /// </summary>
    IAsyncEnumerable<CorrelatedMessage> TracePatientAsync(
        PatientTraceQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Detects potential gaps in message flow (e.g., ADT^A03 but no RAD result).
    /// </summary>
    IAsyncEnumerable<SequenceGap> DetectGapsAsync(
        GapDetectionQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets message flow metrics between interfaces.
    /// </summary>
    IAsyncEnumerable<LatencyMeasurement> GetLatencyAsync(
        LatencyQuery query,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Query for tracing a patient's message journey.
/// </summary>
public record PatientTraceQuery
{
    /// <summary>
    /// Every identifier is optional, and the record does not require any of them to be set.
    /// </summary>
    public string? PatientId { get; init; }
    public string? AccountNumber { get; init; }
    public string? ControlId { get; init; }
    public DateTime? Since { get; init; }
    /// <summary>
    /// Defaults to 500 when the caller does not set it. Nothing in this record bounds it, so zero
    /// or negative values are kept as given.
    /// </summary>
    public int Limit { get; init; } = 500;
}

/// <summary>
/// Query for gap detection.
/// </summary>
public record GapDetectionQuery
{
    public string? InterfaceId { get; init; }
    public string? SequenceName { get; init; }
    public DateTime? Since { get; init; }
    public string? PatientId { get; init; }
}

/// <summary>
/// Query for latency measurements.
/// </summary>
public record LatencyQuery
{
    /// <summary>
    /// Both ends are required, so a latency query cannot be built without naming the source and
    /// target interfaces.
    /// </summary>
    public required string FromInterfaceId { get; init; }
    public required string ToInterfaceId { get; init; }
    public string? MessageType { get; init; }
    public DateTime? Since { get; init; }
}

/// <summary>
/// Latency between two interfaces.
/// </summary>
public record LatencyMeasurement
{
    public required string FromInterfaceId { get; init; }
    public required string FromInterfaceName { get; init; }
    public required string ToInterfaceId { get; init; }
    public required string ToInterfaceName { get; init; }
    /// <summary>
    /// Required here though optional on LatencyQuery, so each measurement carries a message type
    /// even when the query did not filter by one.
    /// </summary>
    public required string MessageType { get; init; }
    public TimeSpan Latency { get; init; }
    public Guid SourceMessageId { get; init; }
    public Guid TargetMessageId { get; init; }
}

/// <summary>
/// Key used to correlate messages across interfaces.
/// </summary>
public record CorrelationKey
{
    public Guid MessageId { get; init; }
    public string? PatientId { get; init; }
    public string? AccountNumber { get; init; }
    public string? ControlId { get; init; }
    public IReadOnlyDictionary<string, string>? AdditionalKeys { get; init; }
}

/// <summary>
/// A correlated message with context.
/// </summary>
public record CorrelatedMessage
{
    public Guid MessageId { get; init; }
    public required string InterfaceId { get; init; }
    public required string InterfaceName { get; init; }
    public string? MessageType { get; init; }
    /// <summary>
    /// Held as a plain string, so this type does not limit which status values appear.
    /// </summary>
    public required string ValidationStatus { get; init; }
    public string? PatientId { get; init; }
    public string? AccountNumber { get; init; }
    public string? ControlId { get; init; }
    public DateTime ReceivedAt { get; init; }
}
