/*
 * Turns metrics into alert lists by comparing them against the thresholds in an AnomalyRules
 * instance. CheckAsync takes cumulative totals and runs volume, error-rate and silence checks on
 * them. CheckWindowedAsync takes hourly buckets, treats the newest as the current window and the
 * rest as history, and runs the same three kinds of check. Each check appends at most one
 * LoftAlert to a shared list, and every alert from one call is stamped with a single UtcNow
 * reading. Both entry points run synchronously and return a completed Task wrapping a read-only
 * view of that list.
 */
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Anomaly;

public class AnomalyDetector : IAnomalyDetector
{
    /// <summary>
    /// Thresholds read by every check; assigned once in the constructor and never replaced.
    /// </summary>
    private readonly AnomalyRules _rules;

    public AnomalyDetector(AnomalyRules? rules = null)
    {
        // Passing null gives a default-constructed AnomalyRules, so _rules is never null
        // afterwards.
        _rules = rules ?? new AnomalyRules();
    }

    /// <summary>
    /// Check current metrics against rules and return any anomaly alerts.
    /// </summary>
    public Task<IReadOnlyList<LoftAlert>> CheckAsync(LoftMetrics currentMetrics)
    {
        var alerts = new List<LoftAlert>();
        // Read once and passed to each check, so all alerts from this call share a Timestamp and
        // silence is measured from the same instant.
        var now = DateTime.UtcNow;

        // The call order fixes the order of alerts in the result: volume, then error rate, then
        // silence.
        CheckVolumeThreshold(currentMetrics, alerts, now);
        CheckErrorRateSpike(currentMetrics, alerts, now);
        CheckSilenceDetection(currentMetrics, alerts, now);

        // The work is synchronous; Task.FromResult only adapts the result to the async interface.
        return Task.FromResult<IReadOnlyList<LoftAlert>>(alerts.AsReadOnly());
    }

    /// <summary>
    /// Windowed anomaly detection — compares current window to prior window.
    /// Returns alerts based on configurable thresholds.
    /// </summary>
    public Task<IReadOnlyList<LoftAlert>> CheckWindowedAsync(
        IReadOnlyList<HourlyMetricsBucket> recentBuckets,
        DateTime? lastMessageAt)
    {
        var alerts = new List<LoftAlert>();
        var now = DateTime.UtcNow;

        // With no buckets there is no current window to index, so only silence is evaluated, since
        // it depends on lastMessageAt alone.
        if (recentBuckets.Count == 0)
        {
            // No data - check silence only
            CheckSilenceDetectionRaw(lastMessageAt, alerts, now);
            return Task.FromResult<IReadOnlyList<LoftAlert>>(alerts.AsReadOnly());
        }

        // Buckets may arrive in any order; sorting newest-first by Hour makes index 0 the current
        // window. Example: buckets for 10:00, 12:00 and 11:00 give current 12:00 and prior 11:00
        // and 10:00.
        var sortedBuckets = recentBuckets.OrderByDescending(b => b.Hour).ToList();
        var currentBucket = sortedBuckets[0];
        // priorBuckets is empty when only one bucket was passed, and CheckWindowedVolume then
        // finds no prior volume and stays quiet.
        var priorBuckets = sortedBuckets.Skip(1).ToList();

        CheckWindowedVolume(currentBucket, priorBuckets, alerts, now);
        // The error-rate check looks only at the current window; prior buckets play no part.
        CheckWindowedErrorRate(currentBucket, alerts, now);
        CheckSilenceDetectionRaw(lastMessageAt, alerts, now);

        return Task.FromResult<IReadOnlyList<LoftAlert>>(alerts.AsReadOnly());
    }

    /// <summary>
    /// Volume anomaly: current window below threshold after prior volume.
    /// </summary>
    private void CheckWindowedVolume(
        HourlyMetricsBucket current,
        IReadOnlyList<HourlyMetricsBucket> priorBuckets,
        List<LoftAlert> alerts,
        DateTime now)
    {
        // A single prior bucket with at least one message is enough; the size or trend of earlier
        // volume is not considered.
        var hadPriorVolume = priorBuckets.Any(b => b.MessagesProcessed > 0);
        
        if (!hadPriorVolume) return; // No prior volume = skip first-day false positive
        
        // Only counts strictly below the minimum fire, so a window exactly at
        // VolumeThresholdMinimum raises nothing. A current count of zero does fire here, unlike
        // CheckVolumeThreshold, which ignores zero totals.
        if (current.MessagesProcessed < _rules.VolumeThresholdMinimum)
        {
            alerts.Add(new LoftAlert
            {
                FilePath = string.Empty,
                Severity = "Warning",
                Summary = $"Message volume ({current.MessagesProcessed}) is below threshold ({_rules.VolumeThresholdMinimum}) in the current window",
                Timestamp = now,
                ErrorCount = 0,
                WarningCount = 1,
                MessageType = "volume-below",
                Details = new List<string>
                {
                    $"Volume threshold: {_rules.VolumeThresholdMinimum}",
                    $"Current window: {current.MessagesProcessed}",
                    $"Window start: {current.Hour:yyyy-MM-dd HH:mm} UTC"
                }
            });
        }
    }

    /// <summary>
    /// Error rate spike: current window error rate above threshold.
    /// </summary>
    private void CheckWindowedErrorRate(
        HourlyMetricsBucket current,
        List<LoftAlert> alerts,
        DateTime now)
    {
        // Windows with fewer messages than ErrorRateMinWindowMessages are skipped, so one failure
        // in a tiny window does not read as a large percentage.
        if (current.MessagesProcessed < _rules.ErrorRateMinWindowMessages)
            return;

        // A percentage on a 0–100 scale, compared with ErrorRateThresholdPercent. Example: 7
        // errors in 140 messages gives 5.0, which fires at a threshold of 5 because the comparison
        // below is >=.
        var errorRate = (double)current.Errors / current.MessagesProcessed * 100;
        
        if (errorRate >= _rules.ErrorRateThresholdPercent)
        {
            alerts.Add(new LoftAlert
            {
                FilePath = string.Empty,
                Severity = "Critical",
                Summary = $"Error rate ({errorRate:F1}%) exceeds threshold ({_rules.ErrorRateThresholdPercent:F1}%) in the current window",
                Timestamp = now,
                ErrorCount = (int)current.Errors,
                WarningCount = 0,
                MessageType = "error-rate",
                Details = new List<string>
                {
                    $"Error rate threshold: {_rules.ErrorRateThresholdPercent:F1}%",
                    $"Current window error rate: {errorRate:F1}%",
                    $"Window errors: {current.Errors}",
                    $"Window messages: {current.MessagesProcessed}",
                    $"Window start: {current.Hour:yyyy-MM-dd HH:mm} UTC"
                }
            });
        }
    }

    /// <summary>
    /// Silence detection: no messages received within threshold window.
    /// </summary>
    private void CheckSilenceDetectionRaw(DateTime? lastMessageAt, List<LoftAlert> alerts, DateTime now)
    {
        // A null lastMessageAt means no message time is known, and no silence alert is raised.
        if (!lastMessageAt.HasValue)
            return;

        // lastMessageAt is subtracted from UtcNow, so it is compared as a UTC time; a value later
        // than now gives a negative span that never fires.
        var timeSinceLastMessage = now - lastMessageAt.Value;
        
        // Only a gap strictly greater than SilenceThreshold alerts. Example: with a 30-minute
        // threshold, a last message 45 minutes ago fires and reports 45 minutes.
        if (timeSinceLastMessage > _rules.SilenceThreshold)
        {
            alerts.Add(new LoftAlert
            {
                FilePath = string.Empty,
                Severity = "Warning",
                Summary = $"No messages received for {timeSinceLastMessage.TotalMinutes:F0} minutes (threshold: {_rules.SilenceThreshold.TotalMinutes:F0}m)",
                Timestamp = now,
                ErrorCount = 0,
                WarningCount = 1,
                MessageType = "silence",
                Details = new List<string>
                {
                    $"Silence threshold: {_rules.SilenceThreshold.TotalMinutes:F0} minutes",
                    $"Last message at: {lastMessageAt:yyyy-MM-dd HH:mm:ss} UTC",
                    $"Silence duration: {timeSinceLastMessage.TotalMinutes:F0} minutes"
                }
            });
        }
    }

    /// <summary>
    /// Volume threshold anomaly: message count below configured threshold.
    /// </summary>
    private void CheckVolumeThreshold(
        LoftMetrics metrics, 
        List<LoftAlert> alerts, 
        DateTime now)
    {
        // Zero totals are excluded, so a process that has seen nothing yet does not warn; any
        // count from 1 up to one below the minimum fires.
        if (metrics.TotalMessagesProcessed > 0 && 
            metrics.TotalMessagesProcessed < _rules.VolumeThresholdMinimum)
        {
            // The three cumulative checks all use MessageType "ANOMALY", while the windowed checks
            // use distinct types (volume-below, error-rate, silence).
            alerts.Add(new LoftAlert
            {
                FilePath = string.Empty,
                Severity = "Warning",
                Summary = $"Message volume ({metrics.TotalMessagesProcessed}) is below threshold ({_rules.VolumeThresholdMinimum})",
                Timestamp = now,
                ErrorCount = 0,
                WarningCount = 1,
                MessageType = "ANOMALY",
                Details = new List<string>
                {
                    $"Volume threshold: {_rules.VolumeThresholdMinimum}",
                    $"Current volume: {metrics.TotalMessagesProcessed}"
                }
            });
        }
    }

    /// <summary>
    /// Error rate spike: error rate exceeds configured percentage.
    /// </summary>
    private void CheckErrorRateSpike(
        LoftMetrics metrics, 
        List<LoftAlert> alerts, 
        DateTime now)
    {
        // This check uses metrics.ErrorRate as supplied by LoftMetrics and a strict >, whereas the
        // windowed check computes its own rate and uses >=. A rate exactly at the threshold
        // therefore alerts only in windowed mode.
        if (metrics.TotalMessagesProcessed > 0 && 
            metrics.ErrorRate > _rules.ErrorRateThresholdPercent)
        {
            alerts.Add(new LoftAlert
            {
                FilePath = string.Empty,
                Severity = "Critical",
                Summary = $"Error rate ({metrics.ErrorRate:F1}%) exceeds threshold ({_rules.ErrorRateThresholdPercent:F1}%)",
                Timestamp = now,
                ErrorCount = (int)metrics.TotalErrors,
                WarningCount = 0,
                MessageType = "ANOMALY",
                Details = new List<string>
                {
                    $"Error rate threshold: {_rules.ErrorRateThresholdPercent:F1}%",
                    $"Current error rate: {metrics.ErrorRate:F1}%",
                    $"Total errors: {metrics.TotalErrors}",
                    $"Total processed: {metrics.TotalMessagesProcessed}"
                }
            });
        }
    }

    /// <summary>
    /// Silence detection: no messages received within threshold window.
    /// </summary>
    private void CheckSilenceDetection(
        LoftMetrics metrics, 
        List<LoftAlert> alerts, 
        DateTime now)
    {
        // Only check if we've processed messages before (have a LastMessageAt)
        if (metrics.LastMessageAt.HasValue)
        {
            // Same computation as CheckSilenceDetectionRaw, but LastMessageAt is read from the
            // metrics object instead of a parameter.
            var timeSinceLastMessage = now - metrics.LastMessageAt.Value;
            
            if (timeSinceLastMessage > _rules.SilenceThreshold)
            {
                alerts.Add(new LoftAlert
                {
                    FilePath = string.Empty,
                    Severity = "Warning",
                    Summary = $"No messages received for {timeSinceLastMessage.TotalMinutes:F0} minutes (threshold: {_rules.SilenceThreshold.TotalMinutes:F0}m)",
                    Timestamp = now,
                    ErrorCount = 0,
                    WarningCount = 1,
                    MessageType = "ANOMALY",
                    Details = new List<string>
                    {
                        $"Silence threshold: {_rules.SilenceThreshold.TotalMinutes:F0} minutes",
                        $"Last message at: {metrics.LastMessageAt:yyyy-MM-dd HH:mm:ss} UTC",
                        $"Silence duration: {timeSinceLastMessage.TotalMinutes:F0} minutes"
                    }
                });
            }
        }
    }
}
