/*
 * Evaluates one UTC hour for every acceptance series, optionally limited to one interface, and
 * returns a finding for each series plus a census and a count of expired pending items. The hour
 * is first cut to its start, and pending items older than the acknowledgement deadline are
 * expired. Each series then loads its hourly history from the start of the learning window, learns
 * a baseline from it, and takes that hour's bucket and most frequent reason from the same data
 * before the evaluator builds the finding.
 */
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Acceptance;

/// <summary>
/// Evaluates every known acceptance series for one settled hour against its
/// learned baseline.
/// </summary>
public sealed class AcceptanceSweep : IAcceptanceSweep
{
    readonly IAcceptanceMetricsStore _store;
    readonly IAcceptanceBaselineLearner _learner;
    readonly IAcceptanceEvaluator _evaluator;
    readonly AcceptanceRules _rules;
    readonly ILogger<AcceptanceSweep> _logger;
    public AcceptanceSweep(
        IAcceptanceMetricsStore store,
        IAcceptanceBaselineLearner learner,
        IAcceptanceEvaluator evaluator,
        ILogger<AcceptanceSweep> logger,
        AcceptanceRules? rules = null)
    {
        _store = store;
        _learner = learner;
        _evaluator = evaluator;
        _logger = logger;
        _rules = rules ?? new();
    }
    public TimeSpan SettlingDelay => _rules.AcknowledgementDeadline;
    public async Task<AcceptanceSweepResult> SweepAsync(
        DateTime evaluateHourUtc, DateTime nowUtc, string? interfaceId = null,
        CancellationToken ct = default)
    {
        // Keeps only the date and hour and marks the result as UTC whatever the input's Kind, so
        // 14:37:12 becomes 14:00:00 and can match bucket hours exactly.
        var hour = new DateTime(
            evaluateHourUtc.Year, evaluateHourUtc.Month, evaluateHourUtc.Day,
            evaluateHourUtc.Hour, 0, 0, DateTimeKind.Utc);
        // Expiry is measured against nowUtc, not against the evaluated hour.
        var expired = await _store.ExpirePendingAsync(_rules.AcknowledgementDeadline, nowUtc, ct);
        var series = await _store.GetAcceptanceSeriesAsync(interfaceId);
        var findings = new List<AcceptanceFinding>(series.Count);
        foreach (var known in series)
        {
            ct.ThrowIfCancellationRequested();
            // The learner and the bucket lookup below share this one history, read from
            // LearningWindow before the hour.
            var history = await _store.GetAcceptanceHourlyAsync(known.Key, hour - _rules.LearningWindow);
            var baseline = _learner.Learn(known.Key, history, hour);
            var bucket = history.FirstOrDefault(b => b.Hour == hour);
            // Reasons are only read when a bucket exists. Ties in count go to the ordinal-first
            // code, so with two reasons at count 3, "A12" beats "B01". The result is null when
            // there is no bucket or no reason.
            var dominant = bucket is null ? null : (await _store.GetAcceptanceReasonsAsync(known.Key, hour))
                .Where(r => r.Hour == hour).OrderByDescending(r => r.Count)
                .ThenBy(r => r.ReasonCode, StringComparer.Ordinal).FirstOrDefault()?.ReasonCode;
            findings.Add(_evaluator.Evaluate(baseline, bucket, hour, dominant));
        }
        // The census is read once, after every series has been evaluated.
        var census = await _store.GetAcceptanceCensusAsync(_rules.SeriesBudget);
        if (census.AtBudget)
            _logger.LogWarning(
                "Acceptance series budget reached: {Series}/{Budget} partner series",
                census.SeriesCount, census.SeriesBudget);
        return new AcceptanceSweepResult
        {
            EvaluatedHour = hour,
            Findings = findings,
            Census = census,
            ExpiredPending = expired
        };
    }
}
