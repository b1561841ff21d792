namespace Belrorex.Loft.EngineFloor;

/// <summary>The causal step an absence finding is attributed to.</summary>
public enum AbsenceCause
{
    /// <summary>
    /// Values follow the fixed causal order; Undetermined is the default when no step is confirmed.
    /// </summary>
    Undetermined = 0,
    HostUnreachable = 1,
    EngineStopped = 2,
    EngineRestarted = 3,
    HeapExhausted = 4,
    GarbageCollectionThrashing = 5,
    OutOfMemoryKilled = 6,
    SpoolPathFull = 7,
    ChannelNotRunning = 8,
    QueueStalled = 9,
    PartnerSilent = 10
}

/// <summary>How well a resolution is backed by evidence.</summary>
public enum ResolutionConfidence
{
    /// <summary>
    /// Ordered by evidence strength, lowest first.
    /// </summary>
    Insufficient = 0,
    Probable = 1,
    Confirmed = 2
}
