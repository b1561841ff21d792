using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Flow;

/// <summary>
/// Evaluates recent traffic against a learned flow baseline and promotes findings to alerts.
/// </summary>
public interface IFlowAbsenceDetector
{
    /// <summary>
    /// Classifies one evaluated hour against the baseline from the given recent buckets; no I/O.
    /// </summary>
    FlowFinding Evaluate(FlowBaseline baseline, IReadOnlyList<FlowHourlyBucket> recentBuckets, DateTime evaluatedHourUtc);

    /// <summary>
    /// Promotes a finding to an alert as a separate step from classification.
    /// </summary>
    LoftAlert ToAlert(FlowFinding finding);
}
