namespace Belrorex.Loft.EngineFloor;

/// <summary>Whether a host answered at all, with the last time it was observed reachable.</summary>
public sealed record HostReachability(
    Observed<bool> Reachable,
    Observed<DateTimeOffset> LastReachableAt)
{
    /// <summary>
    /// Both fields stay NotYetCollected. ReachableAt is the observed counterpart, setting Reachable
    /// and LastReachableAt together.
    /// </summary>
    public static HostReachability Unknown { get; } = new(
        Observed<bool>.None,
        Observed<DateTimeOffset>.None);

    /// <summary>An observed reachable host at the given instant, as distinct from
    /// <see cref="Unknown"/>.</summary>
    public static HostReachability ReachableAt(DateTimeOffset at) =>
        new(Observed<bool>.Of(true), Observed<DateTimeOffset>.Of(at));
}
