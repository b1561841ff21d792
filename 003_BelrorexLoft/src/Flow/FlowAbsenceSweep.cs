using Microsoft.Extensions.Logging;
using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Flow;

/// <summary>
/// Orchestrates one absence sweep (ADR-025): learn a baseline per series from the retained history
/// plus the last-seen floor, then hand each to the detector. The dead-man's switch is this same evaluation with
/// an empty window and nothing new since restart — there is no parallel path.
/// </summary>
public sealed class FlowAbsenceSweep : IFlowAbsenceSweep
{
    private readonly IFlowMetricsStore _store;
    private readonly ISeasonalFlowBaseline _baseline;
    private readonly IFlowAbsenceDetector _detector;
    private readonly FlowAbsenceRules _rules;
    private readonly ILogger<FlowAbsenceSweep> _logger;

    /// <summary>How much past traffic feeds a baseline — the maximum retention (ADR-025).</summary>
    public static readonly TimeSpan LearningWindow = TimeSpan.FromDays(63);

    public FlowAbsenceSweep(IFlowMetricsStore store, ISeasonalFlowBaseline baseline, IFlowAbsenceDetector detector,
        ILogger<FlowAbsenceSweep> logger, FlowAbsenceRules? rules = null)
    {
        _store = store;
        _baseline = baseline;
        _detector = detector;
        _logger = logger;
        _rules = rules ?? new FlowAbsenceRules();
    }

    public async Task<FlowSweepResult> SweepAsync(DateTime asOfUtc, string? interfaceId = null,
        CancellationToken ct = default)
    {
        // Truncates to the start of the UTC hour, so every series in one sweep is judged against
        // the same hourly bucket; 14:37:12 becomes 14:00:00. The Kind is forced to Utc whatever
        // Kind asOfUtc carries.
        var hour = new DateTime(asOfUtc.Year, asOfUtc.Month, asOfUtc.Day, asOfUtc.Hour, 0, 0, DateTimeKind.Utc);
        var knownSeries = await _store.GetFlowSeriesAsync(interfaceId);
        // Sized for one finding per known series, since the loop adds exactly one per series.
        var findings = new List<FlowFinding>(knownSeries.Count);

        foreach (var known in knownSeries)
        {
            // Checked per series, so a cancelled sweep throws and returns no partial result.
            ct.ThrowIfCancellationRequested();

            // Every series gets an evaluation, traffic or none — an exchange that never produced a message
            // is exactly the failure this sweep exists to catch.
            var window = await _store.GetFlowHourlyAsync(known.Key, LearningWindow);
            // LastSeenAt is passed alongside the window so a series whose history has aged out of
            // retention still has a floor to learn from.
            var baseline = _baseline.Learn(known.Key, window, hour, known.LastSeenAt);
            findings.Add(_detector.Evaluate(baseline, window, hour));
        }

        // The cardinality budget (ADR-016 discipline): surface it as loud as overflow itself.
        var census = await _store.GetFlowSeriesCensusAsync(_rules.SeriesBudget);
        // The census is taken after the loop and only logs a warning; it never changes which
        // findings are returned.
        if (census.AtBudget)
            _logger.LogWarning(
                "Flow series budget reached: {Series}/{Budget} series; new message classes fold into '{Overflow}'",
                census.SeriesCount, census.SeriesBudget, "other");

        return new FlowSweepResult
        {
            EvaluatedHour = hour,
            Findings = findings,
            Census = census,
        };
    }
}

/// <summary>Converts a sweep's findings into open alerts — the same <see cref="LoftAlert"/> idiom the rest of Loft emits.</summary>
public static class FlowSweepAlertExtensions
{
    /// <summary>
    /// Only findings the result marks alertable are converted, and a null alert from the detector
    /// is dropped rather than emitted.
    /// </summary>
    public static IReadOnlyList<LoftAlert> ToAlerts(this FlowSweepResult result, IFlowAbsenceDetector detector) =>
        result.Alertable.Select(detector.ToAlert).Where(alert => alert != null)
            .Select(alert => alert!).ToList();
}
