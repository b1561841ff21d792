/*
 * Immutable record of one activity on an alert: its kind, the acting actor, and when it happened.
 */
namespace Belrorex.Loft.Alerts.Investigation;

public record AlertActivityRecord
{
    public required Guid Id { get; init; }
    public required Guid AlertId { get; init; }
    public required string Kind { get; init; }
    public required string ActorId { get; init; }
    public required DateTime OccurredAt { get; init; }
    /// <summary>
    /// Not required, so an initializer may leave this metadata map unset.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; }
}
