using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Flow;

/// <summary>
/// Kind of result from evaluating one quiet window against a <see cref="FlowBaseline"/>.
/// Pure value (no I/O). The detector returns a finding of one of these kinds; promoting it to a
/// <see cref="LoftAlert"/> is a separate, explicit step (<see cref="IFlowAbsenceDetector.ToAlert"/>),
/// so the classification logic stays testable without an alert store.
/// </summary>
public enum FlowFindingKind
{
    /// <summary>Traffic is within the learned expectation.</summary>
    Healthy,

    /// <summary>Not enough history to judge this hour-of-week; no alert.</summary>
    Learning,

    /// <summary>Silence within the learned expectation (overnight, weekend, expected-quiet flow, holiday) — note only.</summary>
    ExpectedQuiet,

    /// <summary>Silence, but outside permitted hours and with real traffic history — escalate.</summary>
    Degraded,

    /// <summary>Extended silence beyond what history predicts — the absence signal.</summary>
    Absent
}
