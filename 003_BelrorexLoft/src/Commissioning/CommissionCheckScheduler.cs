namespace Belrorex.Loft.Commissioning;

/// <summary>
/// The conductor of the 24-hour monitoring cycle The Loft checks the commissioned
/// interval against. It decides, from the commission the worker presents and the
/// record the commission holds, whether a check is due now; a check's start is recorded
/// on <see cref="LoftCommission"/> itself, in its <see cref="LoftCommissionScheduleState"/>.
/// </summary>
public sealed class CommissionCheckScheduler : ICommissionCheckScheduler
{
    /// <summary>
    /// The widest window <see cref="LoftCommission"/> keeps check-start records for, so the
    /// longest commissionable ceiling stays countable.
    /// </summary>
    public static readonly TimeSpan DailyWindow = TimeSpan.FromHours(24);

    private readonly ICommissionedAssertionAuthorizer _authorizer;

    public CommissionCheckScheduler(ICommissionedAssertionAuthorizer authorizer) =>
        _authorizer = authorizer;

    /// <inheritdoc />
    public LoftScheduleDecision Decide(LoftCommission commission, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(commission);

        var inventory = _authorizer.Authorize(commission, nowUtc);
        // Nothing is monitorable: the first limit explains why, and no check time is offered
        // because waiting cannot fix it.
        if (inventory.IsFullyLimited)
        {
            var limit = inventory.Limits.Count > 0 ? inventory.Limits[0] : null;
            return new LoftScheduleDecision(
                LoftScheduleAction.Blocked,
                limit?.Code,
                limit?.Detail ?? "The commissioning authorizes no assertions.",
                null,
                0);
        }

        var schedule = commission.Artifact.Schedule;
        // Every start still inside the window, derived at read rather than carried:
        // DailyWindow stays the window's single definition, and a burst
        // that merely moves the last check's timestamp cannot empty the count.
        var startsInWindow = StartsInWindow(commission.Schedule.RecentCheckStartsUtc, nowUtc);
        // The daily ceiling is tested before the interval, so a commission that has hit its
        // ceiling reports the ceiling even when the interval has also not elapsed.
        if (startsInWindow.Count >= schedule.MaxChecksPerDay)
        {
            // The oldest start in the window leaves it first; e.g. with a ceiling of 4 and the
            // oldest start at 09:00, the ceiling lifts at 09:00 the next day.
            var reopens = startsInWindow[0] + DailyWindow;
            return new LoftScheduleDecision(
                LoftScheduleAction.Wait,
                "LOFT_SCHEDULE_DAILY_CEILING_REACHED",
                $"{startsInWindow.Count} of {schedule.MaxChecksPerDay} checks used in the last 24 hours.",
                reopens,
                inventory.Monitored.Count);
        }

        // With no prior start, only the ceiling can hold a check back.
        if (commission.Schedule.LastCheckStartedAtUtc is { } last)
        {
            // E.g. a last start at 10:00 and a 90-minute interval make the next check due at
            // 11:30; a check is allowed at exactly that instant.
            var due = last + TimeSpan.FromMinutes(schedule.CheckIntervalMinutes);
            if (nowUtc < due)
            {
                return new LoftScheduleDecision(
                    LoftScheduleAction.Wait,
                    "LOFT_SCHEDULE_INTERVAL_NOT_ELAPSED",
                    $"The commissioned interval is {schedule.CheckIntervalMinutes} minutes; " +
                    $"the last check started at {last:O}.",
                    due,
                    inventory.Monitored.Count);
            }
        }

        return new LoftScheduleDecision(
            LoftScheduleAction.Run,
            Code: null,
            Detail: $"{inventory.Monitored.Count} of {inventory.CommissionedAssertionCount} " +
                    "commissioned assertions are authorized.",
            null,
            inventory.Monitored.Count);
    }

    /// <inheritdoc />
    public LoftCommission RecordCheckStarted(LoftCommission commission, DateTimeOffset startedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(commission);

        // Pruning here is housekeeping: it keeps the record bounded. It can never be what
        // forgets a start, because the count is taken at read against the window.
        var starts = StartsInWindow(commission.Schedule.RecentCheckStartsUtc, startedAtUtc);
        // The new start is appended after the pruned, ordered list; if a start earlier than one
        // already kept is recorded, the list is no longer in order, but the next read sorts it
        // again.
        starts.Add(startedAtUtc);

        var schedule = commission.Schedule with
        {
            LastCheckStartedAtUtc = startedAtUtc,
            RecentCheckStartsUtc = starts,
        };
        // Returns a new commission and leaves the one passed in unchanged, so the caller must
        // store the result or the start is lost.
        return commission with { Schedule = schedule };
    }

    /// <summary>
    /// The recorded starts still inside the window, oldest first — the single reading the cadence
    /// judgment and the pruning both use, so they can never disagree about what the ceiling counts.
    /// </summary>
    private static List<DateTimeOffset> StartsInWindow(
        IReadOnlyList<DateTimeOffset> recorded, DateTimeOffset nowUtc)
    {
        var cutoff = nowUtc - DailyWindow;
        // A strict comparison: a start exactly 24 hours old no longer counts toward the ceiling.
        return recorded.Where(start => start > cutoff).OrderBy(start => start).ToList();
    }
}
