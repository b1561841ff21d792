namespace Belrorex.Loft.Collection;

/// <summary>A clock pinned to UTC.</summary>
/// <remarks>
/// <para>
/// <b>UTC-only.</b> <see cref="UtcNow"/> converts whatever it returns with
/// <see cref="DateTimeOffset.ToUniversalTime"/>, so a local time that reaches this clock
/// is repaired at the boundary rather than trusted. Conversion preserves the instant, so
/// the offset arithmetic in <see cref="Stamp"/> is unaffected.
/// </para>
/// <para>
/// <b>Clock-skew policy.</b> A collector's wall clock is not the truth and cannot be:
/// these collectors run on hosts being observed, and those hosts drift. Four regimes,
/// rather than pretending the lag is symmetrical:
/// </para>
/// <list type="bullet">
/// <item><description>
/// |lag| <b>within <see cref="DefaultTolerance"/></b> (30s) → <see cref="ClockSkewClass.Aligned"/>;
/// the source timestamp is trusted and records the observation exactly as asserted.
/// </description></item>
/// <item><description>
/// <b>Source ahead of us</b> beyond the tolerance → receive time wins, flagged
/// <see cref="ClockSkewClass.Ahead"/>. A statement cannot postdate its observation.
/// </description></item>
/// <item><description>
/// <b>Source behind us</b> within <see cref="DefaultLateWindow"/> (15 min) →
/// <see cref="ClockSkewClass.Late"/>: trust the source and count ourselves late. A host
/// delayed by normal queue time is telling the truth.
/// </description></item>
/// <item><description>
/// <b>Source behind us</b> beyond the late window → the source timestamp is still
/// recorded, flagged <see cref="ClockSkewClass.Excessive"/>, so later checks can tell a
/// claimed time that is far older than its arrival from an ordinary late one.
/// </description></item>
/// </list>
/// </remarks>
public sealed class CollectionClock : ICollectionClock
{
    /// <summary>
    /// The tolerance when a collector does not specify one. Overridable because the
    /// right value is a property of the estate — a site whose hosts are NTP-disciplined
    /// to the second tolerates less, and one with unsynchronised devices needs more
    /// before every sample reads as skewed.
    /// </summary>
    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromSeconds(30);

    /// <summary>The late-arrival window when a collector does not specify one.</summary>
    public static readonly TimeSpan DefaultLateWindow = TimeSpan.FromMinutes(15);

    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _tolerance;
    private readonly TimeSpan _lateWindow;

    /// <summary>
    /// <paramref name="now"/> injected (default <see cref="DateTimeOffset.UtcNow"/>) so the
    /// skew-class boundaries can be tested precisely rather than raced against real time.
    /// The injected value is converted via <see cref="DateTimeOffset.ToUniversalTime"/> —
    /// UTC-only holds for the test clock too, not just the real one.
    /// <para>
    /// <paramref name="tolerance"/> defaults to <see cref="DefaultTolerance"/> (30s).
    /// <paramref name="lateWindow"/> defaults to <see cref="DefaultLateWindow"/> (15 min);
    /// it must be at least the tolerance, or no observation could ever be Late.
    /// </para>
    /// </summary>
    public CollectionClock(Func<DateTimeOffset>? now = null, TimeSpan? tolerance = null, TimeSpan? lateWindow = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _tolerance = tolerance ?? DefaultTolerance;
        _lateWindow = lateWindow ?? DefaultLateWindow;

        // Equal values are accepted, but they leave no lag that can be Late: anything past the
        // tolerance is then Excessive.
        if (_lateWindow < _tolerance)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lateWindow),
                "The late-arrival window must be at least the alignment tolerance, or nothing can be Late.");
        }
    }

    /// <inheritdoc />
    public DateTimeOffset UtcNow => _now().ToUniversalTime();

    /// <inheritdoc />
    public ObservationTimestamps StampNow()
    {
        // One reading serves as claimed, received and recorded time, so the lag is exactly zero
        // and the class is always Aligned.
        var now = UtcNow;
        return new ObservationTimestamps(now, now, now, TimeSpan.Zero, ClockSkewClass.Aligned);
    }

    /// <inheritdoc />
    public ObservationTimestamps Stamp(DateTimeOffset observedAt)
    {
        // Read once, so every arm below compares against the same instant.
        var received = UtcNow;
        var claimed = observedAt.ToUniversalTime();
        // Positive lag means the source is behind us. With received 12:00:00, a claim of 12:00:40
        // gives -40s (Ahead), 11:59:35 gives 25s (Aligned), 11:50:00 gives 10 min (Late) and
        // 11:30:00 gives 30 min (Excessive), using the default 30s and 15 min.
        var lag = received - claimed;

        // The source is AHEAD of us: its clock is running fast. The observation cannot
        // be later than its arrival, so received time wins.
        if (lag < -_tolerance)
        {
            // The third value is received rather than claimed. This is the only arm that replaces
            // the source's time.
            return new ObservationTimestamps(claimed, received, received, lag, ClockSkewClass.Ahead);
        }

        // Aligned: the source timestamp is trusted and the observation is recorded
        // exactly as asserted. The boundary is inclusive, so a lag equal to the
        // tolerance stamps aligned rather than falling into the Late arm below.
        if (lag <= _tolerance)
        {
            // A lag of exactly minus the tolerance fails the strict check above and lands here, so
            // both edges of the aligned band are inclusive.
            return new ObservationTimestamps(claimed, received, claimed, lag, ClockSkewClass.Aligned);
        }

        // Behind us but within the late window: trust the source and count ourselves late.
        if (lag <= _lateWindow)
        {
            // A lag equal to the late window is still Late. Only lags strictly beyond it are
            // Excessive.
            return new ObservationTimestamps(claimed, received, claimed, lag, ClockSkewClass.Late);
        }

        // Beyond the late window: the source timestamp is kept, and the flag marks it
        // as excessively behind.
        return new ObservationTimestamps(claimed, received, claimed, lag, ClockSkewClass.Excessive);
    }
}
