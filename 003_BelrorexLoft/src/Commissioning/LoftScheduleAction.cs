namespace Belrorex.Loft.Commissioning;

/// <summary>
/// The deterministic scheduling outcome.
///
/// <para>
/// <see cref="Wait"/> versus <see cref="Blocked"/> is the distinction that
/// matters: the first clears as time passes, the second needs causation.
/// Collapsing them would tell an operator to wait on a commission that will
/// never run on its own.
/// </para>
/// </summary>
public enum LoftScheduleAction
{
    Run,
    /// <summary>
    /// Clears by itself once time passes, for example when the interval elapses or a new day
    /// starts.
    /// </summary>
    Wait,
    /// <summary>
    /// Needs someone to act, for example by resuming or re-commissioning, before a check can run.
    /// </summary>
    Blocked
}

public static class LoftScheduleLimits
{
    /// <summary>
    /// Yields Wait: the minimum gap since the last started check has not yet passed.
    /// </summary>
    public const string IntervalNotElapsed = "LOFT_SCHEDULE_INTERVAL_NOT_ELAPSED";
    /// <summary>
    /// Yields Wait until the next day resets the count.
    /// </summary>
    public const string DailyCeilingReached = "LOFT_SCHEDULE_DAILY_CEILING_REACHED";
}
