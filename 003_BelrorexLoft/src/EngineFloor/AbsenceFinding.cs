namespace Belrorex.Loft.EngineFloor;

/// <summary>
/// An interface that has been silent past its threshold.
/// </summary>
public sealed record AbsenceFinding(
    string InterfaceId,
    TimeSpan Silence,
    TimeSpan Threshold,
    DateTimeOffset? LastMessageAt);
