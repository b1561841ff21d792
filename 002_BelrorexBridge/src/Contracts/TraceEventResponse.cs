/*
 * Describes one message in a trace as an immutable record; Timestamp is kept as a string, and
 * ControlId is the only optional field.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Single message event within a trace.
/// </summary>
public record TraceEventResponse
{
    public required string MessageId { get; init; }
    public required string InterfaceId { get; init; }
    public required string InterfaceName { get; init; }
    public required string MessageType { get; init; }
    public required string Timestamp { get; init; }
    public required string ValidationStatus { get; init; }
    public string? ControlId { get; init; }
}
