using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Belrorex.Bridge.Hubs;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Anomaly;
using Belrorex.Loft.Flow;
using Belrorex.Loft.Metrics;
using Belrorex.Loft.Provenance;

namespace Belrorex.Bridge.Services;

/// <summary>
/// Background service that monitors Loft metrics for anomalies, sweeps for flows that
/// stopped, and relays results to subscribers over SignalR and the alert registry.
///
/// Every check is alert-only. Anomaly and flow-absence findings are posted to configured
/// alert providers and pushed to connected Loft clients; nothing is retried, quarantined, or mutated.
///
/// Episode latches keep a still-firing condition from alerting twice: once a key fires
/// it cannot fire again until the condition is absent from a later check.
/// </summary>
public class LoftMonitoringService(
    IServiceScopeFactory scopeFactory,
    IHubContext<LoftHub> hubContext,
    ILoftMetricsStore metricsStore,
    IAnomalyDetector anomalyDetector,
    IAlertProviderRegistry alertRegistry,
    AnomalyRules rules,
    ILogger<LoftMonitoringService> logger,
    IFlowAbsenceSweep? flowSweep = null,
    IFlowAbsenceDetector? flowDetector = null,
    Belrorex.Loft.Acceptance.IAcceptanceSweep? acceptanceSweep = null,
    Belrorex.Loft.Acceptance.IAcceptanceEvaluator? acceptanceEvaluator = null,
    Belrorex.Loft.Provenance.IChangeProvenanceSweep? changeSweep = null,
    Belrorex.Loft.Provenance.ChangeProvenanceRules? changeRules = null)
    : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Latches live only in memory, so after a restart a condition that is still firing alerts once
    /// more. Each check type has its own latch, so keys never compete across types.
    /// </summary>
    private readonly EpisodeLatch _episodeLatch = new();
    private DateTime? _lastSweptHour;
    private DateTime? _lastAcceptanceSweptHour;
    private DateTime? _lastChangeSweepAt;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Loft monitoring service starting");

        // Initialize the metrics store.
        await metricsStore.InitializeAsync();

        logger.LogInformation("Loft metrics store initialized");

        // Main monitoring loop.
        while (!stoppingToken.IsCancellationRequested)
        {
            // The first check runs one full interval after startup, not at once.
            await Task.Delay(CheckInterval, stoppingToken);

            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            await CheckAnomaliesAsync(stoppingToken);
        }

        logger.LogInformation("Loft monitoring service stopped");
    }

    /// <summary>
    /// Check for anomalies over the recent hourly buckets, then sweep for flows that stopped,
    /// acceptance findings and change provenance.
    /// </summary>
    internal async Task CheckAnomaliesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Look back twice the configured anomaly window.
            var lookback = TimeSpan.FromMinutes(rules.WindowMinutes * 2);
            // With WindowMinutes at 30 the lookback is 60 minutes.
            var recentBuckets = await metricsStore.GetHourlyMetricsAsync(lookback);

            // The store's LastMessageAt is passed along with the buckets.
            var metrics = await metricsStore.GetMetricsAsync();

            var alerts = await anomalyDetector.CheckWindowedAsync(
                recentBuckets, metrics.LastMessageAt);

            // An episode is keyed by the alert's message type; alerts without one are not latched.
            var firingNow = new HashSet<string>(
                alerts.Select(a => a.MessageType).OfType<string>(),
                StringComparer.Ordinal);

            // Keys missing from this check are cleared first, so a condition that returns later
            // opens a new episode and alerts again. ToList takes the keys before any Clear call
            // runs.
            var cleared = _episodeLatch.ActiveKeys.Where(k => !firingNow.Contains(k)).ToList();
            foreach (var key in cleared)
            {
                _episodeLatch.Clear(key);
                logger.LogInformation(
                    "Anomaly condition cleared — latch removed for episode '{Key}'", key);
            }

            foreach (var alert in alerts)
            {
                var episodeKey = alert.MessageType;

                // Alerts without a message type bypass the latch and are sent on every check they
                // appear in.
                if (episodeKey is not null && !_episodeLatch.TryFire(episodeKey))
                {
                    logger.LogInformation(
                        "Anomaly still active but already latched — suppressing repeat for '{Key}'",
                        episodeKey);
                    continue;
                }

                logger.LogWarning(
                    "Anomaly detected: [{Severity}] {Summary}",
                    alert.Severity,
                    alert.Summary);

                // Route to all configured alert providers (webhook, log, etc.)
                await alertRegistry.SendAlertToAllAsync(alert, cancellationToken);

                // Also broadcast to SignalR clients
                await BroadcastAlertAsync(alert);
            }

            // Broadcast metric update
            await BroadcastMetricUpdateAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so shutdown ends the loop instead of being logged as an
            // error; any other exception is logged and the next tick tries again.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during anomaly check");
        }

        // Alert-only flow absence, in its own guarded block: sweep failures log and never tear
        // down the anomaly check, and anomaly failures never skip the sweep.
        await SweepFlowAbsenceAsync(DateTime.UtcNow, cancellationToken);
        await SweepAcceptanceAsync(DateTime.UtcNow, cancellationToken);
        await SweepChangeProvenanceAsync(DateTime.UtcNow, cancellationToken);
    }

    // Runs at most once per settled UTC hour (the hour before the current one). A later sweep
    // reproducing the same episode key is deduplicated by the latch.
    internal async Task SweepFlowAbsenceAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        if (flowSweep is null || flowDetector is null)
        {
            return;
        }

        // At 14:37 current is 14:00 and the settled hour is 13:00, so at most one sweep runs per
        // clock hour, on the first tick after the hour turns.
        var current = new DateTime(
            nowUtc.Year, nowUtc.Month, nowUtc.Day, nowUtc.Hour, 0, 0, DateTimeKind.Utc);
        var settledHour = current.AddHours(-1);

        if (_lastSweptHour is { } last && last == settledHour)
        {
            return;
        }

        // Marked before the sweep runs, so a sweep that throws is not retried for this hour; the
        // next attempt is for the following hour.
        _lastSweptHour = settledHour;

        try
        {
            var result = await flowSweep.SweepAsync(settledHour, null, cancellationToken);

            // Clear latches for episodes that are no longer alertable, so a later recurrence
            // opens a new episode.
            var firingNow = new HashSet<string>(
                result.Alertable.Select(FlowEpisodeKey), StringComparer.Ordinal);
            var stale = _flowLatch.ActiveKeys.Where(k => !firingNow.Contains(k)).ToList();
            foreach (var key in stale)
            {
                _flowLatch.Clear(key);
                logger.LogInformation(
                    "Flow recovered — latch removed for episode '{Key}'", key);
            }

            foreach (var finding in result.Alertable)
            {
                // TryFire runs before ToAlert, so a finding whose alert comes back null still
                // holds its latch and stays silent until it leaves the alertable set.
                if (!_flowLatch.TryFire(FlowEpisodeKey(finding)))
                {
                    continue;
                }

                var alert = flowDetector.ToAlert(finding);
                if (alert is null)
                {
                    continue;
                }

                logger.LogWarning(
                    "Flow anomaly detected: [{Severity}] {Summary}", alert.Severity, alert.Summary);

                await alertRegistry.SendAlertToAllAsync(alert, cancellationToken);
                await BroadcastAlertAsync(alert);
            }

            // While the census stays at budget, this warning repeats once per swept hour.
            if (result.Census.AtBudget)
            {
                logger.LogWarning(
                    "Flow series budget reached: {Series}/{Budget}",
                    result.Census.SeriesCount,
                    result.Census.SeriesBudget);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during flow absence sweep");
        }
    }

    private static string FlowEpisodeKey(FlowFinding finding) =>
        $"flow|{finding.Kind}|{finding.Key}";

    private readonly EpisodeLatch _flowLatch = new();

    // Shape-derived acceptance anomalies run on the same settled-hour cadence as flow anomalies.
    internal async Task SweepAcceptanceAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        if (acceptanceSweep is null || acceptanceEvaluator is null)
        {
            return;
        }

        // The settling delay is subtracted before truncating, which holds back the hour change.
        // With a 10-minute delay at 10:07, 09:57 truncates to 09:00 and the 08:00 hour is swept;
        // from 10:10 on, 09:00 is swept.
        var current = TruncateToHour(nowUtc - acceptanceSweep.SettlingDelay);
        var settledHour = current.AddHours(-1);
        if (_lastAcceptanceSweptHour is { } last && last == settledHour)
        {
            return;
        }

        try
        {
            var result = await acceptanceSweep.SweepAsync(settledHour, nowUtc, ct: cancellationToken);
            // The hour is recorded only after SweepAsync returns, so a failed sweep is retried for
            // the same hour on the next tick. The flow sweep records its hour before calling and
            // does not retry.
            _lastAcceptanceSweptHour = settledHour;

            var firingNow = new HashSet<string>(StringComparer.Ordinal);
            // Each Healthy finding yields three keys, one per other kind, by copying the finding
            // with only Kind changed. The episode key uses Kind and Key alone.
            foreach (var finding in result.Findings.Where(f => f.Kind == AcceptanceFindingKind.Healthy))
            {
                foreach (var other in new[]
                {
                    AcceptanceFindingKind.RejectionSpike,
                    AcceptanceFindingKind.AcknowledgementAbsent,
                    AcceptanceFindingKind.AcknowledgementSlow,
                })
                {
                    firingNow.Add(AcceptanceEpisodeKey(finding with { Kind = other }));
                }
            }

            // Unlike the other sweeps, this clears the latches whose keys are in firingNow. A
            // Healthy finding for a key releases the RejectionSpike, AcknowledgementAbsent and
            // AcknowledgementSlow episodes of that same key, and every other latch stays set whatever this sweep
            // returns.
            foreach (var key in _acceptanceLatch.ActiveKeys.Where(firingNow.Contains).ToList())
            {
                _acceptanceLatch.Clear(key);
                logger.LogInformation("Acceptance recovered - latch removed for episode '{Key}'", key);
            }

            foreach (var finding in result.Alertable)
            {
                if (!_acceptanceLatch.TryFire(AcceptanceEpisodeKey(finding)))
                {
                    continue;
                }

                var alert = acceptanceEvaluator.ToAlert(finding);
                if (alert is null)
                {
                    continue;
                }

                logger.LogWarning(
                    "Acceptance anomaly detected: [{Severity}] {Summary}",
                    alert.Severity,
                    alert.Summary);
                await alertRegistry.SendAlertToAllAsync(alert, cancellationToken);
                await BroadcastAlertAsync(alert);
            }

            if (result.ExpiredPending > 0)
            {
                logger.LogInformation(
                    "Acceptance deadline sweep expired {Expired} unanswered dispatch(es)",
                    result.ExpiredPending);
            }

            if (result.Census.AtBudget)
            {
                logger.LogWarning(
                    "Acceptance series budget reached: {Series}/{Budget}",
                    result.Census.SeriesCount,
                    result.Census.SeriesBudget);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during acceptance sweep");
        }
    }

    private static string AcceptanceEpisodeKey(Belrorex.Loft.Acceptance.AcceptanceFinding finding) =>
        $"acceptance|{finding.Kind}|{finding.Key}";

    private static DateTime TruncateToHour(DateTime value) =>
        new(value.Year, value.Month, value.Day, value.Hour, 0, 0, DateTimeKind.Utc);

    private readonly EpisodeLatch _acceptanceLatch = new();

    // Alert-only change provenance: a provenance failure never tears the Loft pipeline or
    // the anomaly-check step of CheckAnomaliesAsync down, and this method never throws
    // (it logs with the exception's type only, never its message).
    //
    // The sweep runs on its own timer (ChangeProvenanceRules.SweepInterval, default 5 minutes),
    // independently of the flow/acceptance hour-bucket dedupe. A deployment that never wires a
    // change source leaves changeSweep null and this method is a no-op.
    internal async Task SweepChangeProvenanceAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        if (changeSweep is null)
        {
            return;
        }

        var sweepInterval = changeRules?.SweepInterval ?? TimeSpan.FromMinutes(5);
        // The first call always runs. With a 5-minute interval and a last healthy sweep at 10:00,
        // a tick at 10:04 is skipped and one at 10:05 runs.
        if (_lastChangeSweepAt is { } last && nowUtc - last < sweepInterval)
        {
            return;
        }

        try
        {
            var result = await changeSweep.SweepAsync(nowUtc, cancellationToken);

            // Only advance the gate on a fully healthy sweep: a sweep with any failed source (or
            // without full coverage) retries at the next 60-second loop tick rather than
            // waiting a full SweepInterval.
            if (result.SourcesFailed.Count == 0 && result.CoverageComplete)
            {
                _lastChangeSweepAt = nowUtc;
            }

            // Change markers are logged only; they are not pushed over SignalR or the alert pipeline.
            foreach (var change in result.Changes)
            {
                logger.LogInformation(
                    "Change recorded for {Kind} in {Scope} scope",
                    change.Subject.Kind,
                    change.Subject.Scope);
            }

            if (result.SourcesFailed.Count > 0 || !result.CoverageComplete)
            {
                logger.LogWarning(
                    "Change-marker coverage incomplete; failed sources: {Count}, admitted coverage: {Complete}",
                    result.SourcesFailed.Count,
                    result.CoverageComplete);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // ex.Message may embed a store connection string - log only the exception's type,
            // never its message (infrastructure exposure policy).
            logger.LogError(
                "Error during change provenance sweep ({ErrorType})",
                ex.GetType().Name);
        }
    }

    public async Task BroadcastAlertAsync(LoftAlert alert)
    {
        // Only connections added to the "all" group receive alerts and metric updates.
        await hubContext.Clients.Group("all").SendAsync("AlertReceived", alert);

        logger.LogDebug("Broadcast alert to all clients: {Summary}", alert.Summary);
    }

    public async Task BroadcastMetricUpdateAsync()
    {
        var metrics = await metricsStore.GetMetricsAsync();

        await hubContext.Clients.Group("all").SendAsync("MetricUpdate", metrics);

        logger.LogDebug(
            "Broadcast metric update: {Total} messages, {ErrorRate:F1}% error rate",
            metrics.TotalMessagesProcessed,
            metrics.ErrorRate);
    }
}
