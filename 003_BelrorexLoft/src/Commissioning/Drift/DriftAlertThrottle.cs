namespace Belrorex.Loft.Commissioning.Drift;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Decides which detected findings are worth posting, so a behaviour change that stays broken
/// does not arrive as the same alert on every scheduled check.
/// A finding seen for the first time is always reported.
/// </summary>
public sealed class DriftAlertThrottle
{
    /// <summary>How long <see cref="Backoff(int, int)"/> is allowed to grow before it is capped.</summary>
    public static readonly TimeSpan MaximumBackoff = TimeSpan.FromHours(24);

    /// <summary><see cref="Backoff(int, int)"/> never undercuts one check — deferring for less buys nothing.</summary>
    public static readonly TimeSpan MinimumBackoff = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The doublings taken before <see cref="MaximumBackoff"/> takes over. A constant, because the
    /// exponent's bound is a property of the maths, not of the configured interval — and it keeps
    /// the backoff computation free of overflow however many times a finding fails to be acknowledged.
    /// </summary>
    public const int MaximumDoublings = 8;

    /// <summary>Whether a finding is posted now, judged against the host's recorded history.</summary>
    public DriftThrottleDecision Decide(
        DriftThrottleState state, string fingerprint, int checkIntervalMinutes, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(state);

        var entry = Find(state, fingerprint);
        if (entry is null)
        {
            return new DriftThrottleDecision(Report: true, SuppressedRepeats: 0);
        }

        // Backoff is keyed on ReportCount, so each posted alert doubles the quiet period. With a
        // 30-minute interval the waits run 60 min after one report, 120 after two, and stop at 24h
        // from six reports on.
        var backoff = Backoff(entry.ReportCount, checkIntervalMinutes);
        // The wait is measured from the last report, not the last check. Suppressed runs never
        // move the anchor, so a finding that persists is posted again once the backoff has
        // elapsed.
        if (nowUtc >= entry.LastReportedAtUtc + backoff)
        {
            // The count reported here is the number of runs that stayed silent since the previous
            // post, so the alert can say how many repeats it stood in for.
            return new DriftThrottleDecision(Report: true, SuppressedRepeats: entry.SuppressedSinceLastReport);
        }

        // This is the count after this run, and Apply stores it as it stands. A fingerprint
        // missing from a run starts over as a first sighting.
        return new DriftThrottleDecision(Report: false, SuppressedRepeats: entry.SuppressedSinceLastReport + 1);
    }

    /// <summary>
    /// Folds a run's decisions over its history: reported findings re-anchor the backoff, and the
    /// rest count themselves suppressed. Returns new state.
    /// </summary>
    public DriftThrottleState Apply(
        DriftThrottleState state,
        IReadOnlyList<(string Fingerprint, DriftThrottleDecision Decision)> observed,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(observed);

        // The new state holds only fingerprints observed in this run. A finding that clears drops
        // its history, and if it returns it is reported at once.
        var entries = new List<DriftThrottleEntry>();
        foreach (var (fingerprint, decision) in observed)
        {
            var prior = Find(state, fingerprint);
            entries.Add(decision.Report
                ? new DriftThrottleEntry
                {
                    Fingerprint = fingerprint,
                    LastReportedAtUtc = nowUtc,
                    ReportCount = (prior?.ReportCount ?? 0) + 1,
                    SuppressedSinceLastReport = 0,
                }
                : new DriftThrottleEntry
                {
                    Fingerprint = fingerprint,
                    LastReportedAtUtc = prior!.LastReportedAtUtc,
                    ReportCount = prior.ReportCount,
                    SuppressedSinceLastReport = decision.SuppressedRepeats,
                });
        }

        return state with { Entries = entries };
    }

    /// <summary>
    /// <c>interval × 2^reports</c>, at least one check and at most a day. Exponent and product are
    /// each bounded, so the duration cannot overflow or go negative however long the finding lingers.
    /// </summary>
    public static TimeSpan Backoff(int reportCount, int checkIntervalMinutes)
    {
        // Zero or negative intervals count as one minute before the 15-minute floor applies, so
        // the base is never below MinimumBackoff.
        var wantedInterval = TimeSpan.FromMinutes(Math.Max(1, checkIntervalMinutes));
        var interval = wantedInterval < MinimumBackoff ? MinimumBackoff : wantedInterval;
        var doublings = Math.Clamp(reportCount, 0, MaximumDoublings);
        // 15 min × 2^8 is 64h, which is well inside TimeSpan's range, so the cap below is the only
        // limit that matters.
        var grown = interval * Math.Pow(2, doublings);
        return grown > MaximumBackoff ? MaximumBackoff : grown;
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, so fingerprints differing only in case are tracked
    /// as separate findings.
    /// </summary>
    private static DriftThrottleEntry? Find(DriftThrottleState state, string fingerprint) =>
        state.Entries.FirstOrDefault(e => string.Equals(e.Fingerprint, fingerprint, StringComparison.Ordinal));
}
