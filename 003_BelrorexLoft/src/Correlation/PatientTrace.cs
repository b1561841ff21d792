/*
 * Holds the result of correlating one patient's messages: the events seen, the time they spanned,
 * and gaps found against expected sequences.
 */
namespace Belrorex.Loft.Correlation;

public record PatientTrace
{
    public required string PatientId { get; init; }
    public IReadOnlyList<TraceEvent> Events { get; init; } = [];
    public TimeSpan TotalSpan { get; init; }
    public IReadOnlyList<SequenceGap> Gaps { get; init; } = [];
}

public record TraceEvent
{
    public Guid MessageId { get; init; }
    public required string InterfaceId { get; init; }
    public required string InterfaceName { get; init; }
    public required string MessageType { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public required string ValidationStatus { get; init; }
    public string? ControlId { get; init; }
}

/// <summary>
/// Names the step expected after AfterStep and the latency limit it had; Elapsed is nullable, so a
/// gap can carry no measured time.
/// </summary>
public record SequenceGap
{
    public required string SequenceName { get; init; }
    public required string ExpectedStep { get; init; }
    public string? ExpectedInterface { get; init; }
    public required string AfterStep { get; init; }
    public DateTimeOffset AfterTimestamp { get; init; }
    public TimeSpan MaxLatency { get; init; }
    public TimeSpan? Elapsed { get; init; }
}
