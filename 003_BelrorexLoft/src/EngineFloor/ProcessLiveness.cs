namespace Belrorex.Loft.EngineFloor;

/// <summary>Liveness of Belrorex's own process: whether it is running, its uptime and the restarts
/// within the window.</summary>
public sealed record ProcessLiveness(
    Observed<bool> Running,
    Observed<TimeSpan> Uptime,
    Observed<int> RestartsInWindow)
{
    /// <summary>
    /// One shared instance whose fields all carry NotYetCollected, not zeros or false.
    /// </summary>
    public static ProcessLiveness Unknown { get; } = new(
        Observed<bool>.None,
        Observed<TimeSpan>.None,
        Observed<int>.None);
}
