using Belrorex.Loft.Alerts;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Anomaly;

/// <summary>
/// Detects four classes of HL7 operational anomalies by analyzing interface metrics.
///
/// Detections:
/// 1. StatisticalSpike — a single metric value exceeds Mean + SigmaThreshold * StdDev
/// 2. RatePattern — message volume deviates significantly from the hourly average
/// 3. SilentPeriod — no messages received for SilentPeriodMinutes
/// 4. CascadingFailure — error rate exceeds CascadeErrorRate (or zero messages on an
///    endpoint that had prior activity)
///
/// Statistical thresholds are calibrated conservatively. Tune SigmaThreshold and other
/// constants based on observed operational baselines in your deployment.
/// </summary>
public interface IAnomalyDetector
{
    /// <summary>
    /// Runs all anomaly detection checks against current metrics.
    /// </summary>
    /// <param name="currentMetrics">Current LoftMetrics snapshot.</param>
    Task<IReadOnlyList<LoftAlert>> CheckAsync(LoftMetrics currentMetrics);

    /// <summary>
    /// Runs all anomaly detection checks against windowed stats from recent hourly buckets.
    /// Uses real historical data instead of synthetic Mean/StdDev.
    /// </summary>
    /// <param name="recentBuckets">Recent hourly metrics buckets (at least 20 for statistical spike).</param>
    /// <param name="lastMessageAt">Last message timestamp from current metrics.</param>
    Task<IReadOnlyList<LoftAlert>> CheckWindowedAsync(
        IReadOnlyList<HourlyMetricsBucket> recentBuckets,
        DateTime? lastMessageAt);
}
