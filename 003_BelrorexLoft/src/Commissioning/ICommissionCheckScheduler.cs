namespace Belrorex.Loft.Commissioning;

/// <summary>
/// Decides, from the commission's own persisted state and policy, whether a
/// metadata-drift check for its family may run now. A pure decision: it
/// persists nothing and calls no endpoint. The caller supplies the timestamps
/// and records a check that actually ran, so the scheduler stays deterministic
/// and proofable without real time or I/O.
/// </summary>
public interface ICommissionCheckScheduler
{
    /// <summary>
    /// The decision is made only from the commission's own data and the
    /// supplied timestamps. It never reads the clock, so a caller can prove
    /// exact behavior at and around the interval and ceiling boundaries.
    /// </summary>
    LoftScheduleDecision Decide(LoftCommission commission, DateTimeOffset nowUtc);

    /// <summary>
    /// Returns an updated commission with the daily count advanced and the
    /// interval anchor set. The caller persists it; a commission is never
    /// mutated in place.
    /// </summary>
    LoftCommission RecordCheckStarted(LoftCommission commission, DateTimeOffset startedAtUtc);
}
