/*
 * Immutable record of a note on an alert, holding the author's actor id, the text and its creation
 * time.
 */
namespace Belrorex.Loft.Alerts.Investigation;

public record AlertNoteRecord
{
    public required Guid Id { get; init; }
    public required Guid AlertId { get; init; }
    public required string ActorId { get; init; }
    public required string Body { get; init; }
    public required DateTime CreatedAt { get; init; }
}
