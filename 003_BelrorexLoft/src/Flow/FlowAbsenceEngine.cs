namespace Belrorex.Loft.Flow;

/// <summary>
/// The tuning sheet for the absence engine (<c>Docs/Designs/flow.md</c> §4). Every value is a
/// <i>prior</i>; §3's invariant says flow blips and the true-continues condition are where p3 is
/// wrong, so none of these should be trusted as final. <c>flow.md</c> §7 item 1 is the open
/// question they are waiting on — unlike <see cref="FlowSweepResult"/>, this record is not
/// required-init, because defaults are exactly what that question is answering.
///
/// All <c>flow.md</c> §4 items are here except rule 6, the name. <c>flow.md</c> §5 decided it is
/// per <i>flow</i>, not per <c>(device, flow)</c>, which shrinks the budget to
/// <c>30 hostnames × 14 cells = 420</c> — but "series" here stays
/// <c>(device, flow, weekday, hour)</c> to keep rule 6 verbatim, so <see cref="SeriesBudget"/> is
/// 2000, not 420.
/// </summary>
public sealed record FlowAbsenceRules
{
    /// <summary>
    /// Rule 1: a cell must carry at least this many observations before it is judged at all. Below
    /// it, "no traffic in the last hour" is not yet distinguishable from "one quiet Tuesday" —
    /// which is exactly what "learning" answers (<c>flow.md</c> §4 item 1).
    /// </summary>
    public int MinimumCellObservations { get; init; } = 4;

    /// <summary>
    /// Rule 4's <c>X % of normal</c>, as a mean: a cell whose baseline mean is at or below this is
    /// never alerted as <see cref="FlowFindingKind.Absent"/>. 1 is deliberately the floor rather
    /// than a fraction of 10 flows/h — §4 asks for <em>not at night</em>, and night is exactly
    /// where a cell's mean sits just above zero. The stated risk is not catching the rare
    /// <c>Sunday 03:00</c> drop a weekday head pays for, and it is accepted: a drop whose baseline
    /// was never more than one flow an hour is not something anyone was watching.
    /// </summary>
    public double QuietCellMeanCeiling { get; init; } = 1.0;

    /// <summary>
    /// Rule 2: the share of a cell's observations that were <c>&gt; 0 flows</c>. §4 item 2's
    /// <c>>75 % of the last 12 weeks</c> — and its caveat applies unchanged here: this is a
    /// blip-filter, <b>not</b> a measurement of how regular the flow is.
    /// </summary>
    public double MinimumCellPresenceRatio { get; init; } = 0.75;

    /// <summary>
    /// Rule 4: N consecutive completed empty buckets before an alert. "A 60-second gap in a flow is
    /// uninteresting; three empty hours is a symptom."
    /// </summary>
    public int ConsecutiveEmptyBucketsToAlert { get; init; } = 3;

    /// <summary>
    /// How many baseline standard deviations away from the mean make a stated quantity an
    /// <see cref="FlowFindingKind.Abnormal"/> finding. A magnitude, not a direction: callers
    /// compare with the high tail when that is what constitutes "too much"
    /// (<c>flood.mDNS.query</c>) and with the low tail otherwise.
    /// </summary>
    public double DegradedSigmaThreshold { get; init; } = 2.5;

    /// <summary>
    /// The relative floor under the degraded test, because a <i>stable</i> quantity has near-zero
    /// dispersion and a sigma test alone would alert on a drop of one flow. So the checked floor is
    /// inset by this much of the mean.
    /// </summary>
    public double DegradedMinimumShortfallRatio { get; init; } = 0.50;

    /// <summary>
    /// The cap on distinct <c>(device, flow, weekday, hour)</c> series. <c>flow.md</c> §4 item 5
    /// rejects evicting the least-recently-seen series timer-only — that is the shape of the flap.
    /// </summary>
    public int SeriesBudget { get; init; } = 2000;

    /// <summary>
    /// The zone rule 5 and rule 6 are evaluated in, as a .NET time zone id. §4 item 5 makes the
    /// point that needs repeating here: "business hours" is a locality question, and compose sets
    /// no <c>TZ</c>, so every container on this host reads UTC — a weekday head keyed to a zone
    /// would be keyed to what the container says. <see cref="ResolveBusinessTimeZone"/> falls back
    /// to UTC when the id does not resolve.
    /// </summary>
    public string BusinessTimeZoneId { get; init; } = "UTC";

    /// <summary>
    /// Whether a holiday hour is excluded from the baseline.
    /// </summary>
    public bool SuppressOnHolidays { get; init; } = true;

    /// <summary>
    /// Resolves <see cref="BusinessTimeZoneId"/>, falling back to UTC rather than failing. UTC is
    /// the honest fallback and it is <i>loud</i>: a window computed in UTC on a host whose
    /// business is in another zone filters every hour of it, which
    /// <see cref="FlowCell.For"/>'s <c>businessLocalTime</c> parameter is what makes visible —
    /// the caller supplies the zone, so a wrong fallback shows in the numbers.
    /// </summary>
    public TimeZoneInfo ResolveBusinessTimeZone()
    {
        // Null, empty or blank ids go straight to UTC without a lookup. A null reaching
        // FindSystemTimeZoneById would throw ArgumentNullException, which the filter below does
        // not catch.
        if (string.IsNullOrWhiteSpace(BusinessTimeZoneId))
            return TimeZoneInfo.Utc;

        // Only a missing zone or corrupt zone data is turned into UTC. Any other exception from
        // the lookup still reaches the caller.
        try
        {
            // The id is resolved against the host's installed zone data, so the same setting can
            // resolve on one machine and fall back to UTC on another.
            return TimeZoneInfo.FindSystemTimeZoneById(BusinessTimeZoneId);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // After this fallback a misspelt id keys cells by UTC. 09:00 in a zone at UTC+2 is
            // read as the 07:00 cell, and Monday 01:00 there becomes the Sunday 23:00 cell.
            // Nothing here reports that the fallback was taken.
            return TimeZoneInfo.Utc;
        }
    }
}

/// <summary>
/// One evaluated hour's view of the estate — the shape tst_flowwatch wants (<c>flow.md</c> §7):
/// per (device, flow, time-bucket) metrics, "would have fired" and "why", and a concrete
/// "N flows alert; M learning" figure to calibrate on, not a per-row list.
///
/// Built by <see cref="FlowAbsenceEngine.Evaluate"/>. The <c>Alertable</c> index is the API the
/// detector uses; <see cref="Findings"/> keeps every finding including the ones muted for
/// insufficient history, because hiding those is how "learning" gets mistaken for "healthy".
/// </summary>
public sealed record FlowSweepResult
{
    /// <summary>
    /// DateTime.Kind is not checked, so whether this hour is UTC or business-local depends on what
    /// the builder passed. Compare it only with hours built the same way.
    /// </summary>
    public required DateTime EvaluatedHour { get; init; }

    /// <summary>Every finding, sorted for a stable readout; filter on <see cref="FlowFinding.IsAlertable"/> to page.</summary>
    public required IReadOnlyList<FlowFinding> Findings { get; init; }

    /// <summary>
    /// Like the other required members, this must be set in the object initializer or the code does
    /// not compile, so a result never lacks its census. Alertable and LearningCount are recomputed
    /// from Findings on every read, so neither can drift from it.
    /// </summary>
    public required FlowSeriesCensus Census { get; init; }

    /// <summary>The findings that should page, <see cref="FlowFindingKind.Absent"/> before everything else.</summary>
    public IReadOnlyList<FlowFinding> Alertable =>
        Findings
            .Where(f => f.IsAlertable)
            // Absence before degradation so a page leads with the silence the operator would
            // otherwise have to infer; the (device, flow) tie-break is §4 item 8's "stable ids"
            // applied to ordering — run the reporter twice and nothing moves.
            .OrderBy(f => f.Kind == FlowFindingKind.Absent ? 0 : 1)
            .ThenBy(f => f.Key.ToString(), StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The calibration line: how many findings in this hour are
    /// <see cref="FlowFindingKind.Learning"/>. §7 item 1's whole question is whether a week suffices,
    /// and this number is the thing a running baseline reports to answer it.
    /// </summary>
    public int LearningCount =>
        Findings.Count(f => f.Kind == FlowFindingKind.Learning);
}
