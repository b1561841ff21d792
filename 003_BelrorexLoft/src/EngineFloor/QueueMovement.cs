namespace Belrorex.Loft.EngineFloor;

/// <summary>How a channel's queue is moving.</summary>
public enum QueueMovement
{
    /// <summary>
    /// DeepButMoving and ShallowButStuck show that depth alone does not say whether a queue is
    /// healthy.
    /// </summary>
    Unknown = 0,
    Empty = 1,
    DeepButMoving = 2,
    Draining = 3,
    ShallowButStuck = 4
}
