namespace Belrorex.Loft.EngineFloor;

/// <summary>The run state of an engine channel.</summary>
public enum ChannelRunState
{
    /// <summary>
    /// Unknown is the zero value, so an unread state never reads as Started.
    /// </summary>
    Unknown = 0,
    Started = 1,
    Stopped = 2,
    Paused = 3,
    Undeployed = 4,
    Disabled = 5
}
