namespace Belrorex.Loft.EngineFloor;

/// <summary>
/// Whether a backlog is actually <em>moving</em>, carrying its evidence: the classification never
/// travels without the reason that backs it and the age of the oldest waiting item, when known.
/// </summary>
public sealed record QueueMovementVerdict(
    QueueMovement Movement,
    string Reason,
    TimeSpan? OldestAge)
{
    /// <summary>True when the queue is shallow but stuck.</summary>
    public bool ExplainsAnAbsence => Movement == QueueMovement.ShallowButStuck;
}
