/*
 * Holds one event as a record with value equality; id, time, severity and message must be set when
 * it is created, and the other fields may stay null.
 */
namespace Belrorex.Loft.Sources.Rhapsody;
public record RhapsodyEvent
{
    public required long EventId { get; init; }
    public required DateTimeOffset OccurredAt { get; init; }
    public required RhapsodyEventSeverity Severity { get; init; }
    public string EventType { get; init; }
    public string Outcome { get; init; }
    public required string Message { get; init; }
    public string RouteId { get; init; }
    public string UserName { get; init; }
}
