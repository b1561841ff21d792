/*
 * Immutable result of checking one acceptance key for one hour, holding message counts, observed
 * versus baseline rejection rate and latency, and an optional top reason code. The Kind drives the
 * derived alert properties: only three kinds are alertable, and any other kind gets an empty
 * severity and alert label.
 */
namespace Belrorex.Loft.Acceptance;

public sealed record AcceptanceFinding
{
    public required AcceptanceKey Key { get; init; }
    public required AcceptanceFindingKind Kind { get; init; }
    public required DateTime EvaluatedHour { get; init; }
    public long Dispatched { get; init; }
    public long Answered { get; init; }
    public long NotAccepted { get; init; }
    public long Errored { get; init; }
    public long Rejected { get; init; }
    public long Unacknowledged { get; init; }
    public double ObservedRejectionRate { get; init; }
    public double BaselineRejectionRate { get; init; }
    public int BaselineHours { get; init; }
    public double? ObservedLatencyMs { get; init; }
    public double? BaselineLatencyMs { get; init; }
    public string? TopReasonCode { get; init; }
    public required string Summary { get; init; }

    public bool IsAlertable => Kind is AcceptanceFindingKind.RejectionSpike
        or AcceptanceFindingKind.AcknowledgementAbsent
        or AcceptanceFindingKind.AcknowledgementSlow;

    /// <summary>
    /// A rejection spike turns Critical once the observed rate reaches CriticalRejectionRate. With
    /// the default 0.5, a rate of 0.5 is Critical and 0.49 is Warning.
    /// </summary>
    public string Severity => Kind switch
    {
        AcceptanceFindingKind.AcknowledgementAbsent => "Critical",
        AcceptanceFindingKind.RejectionSpike => ObservedRejectionRate >= CriticalRejectionRate ? "Critical" : "Warning",
        AcceptanceFindingKind.AcknowledgementSlow => "Warning",
        _ => string.Empty,
    };

    /// <summary>
    /// Internal and init-only, so only this assembly can move the Critical cut-off; by default it
    /// is half of messages rejected.
    /// </summary>
    internal double CriticalRejectionRate { get; init; } = 0.5;

    public string AlertKind => Kind switch
    {
        AcceptanceFindingKind.RejectionSpike => "acceptance-rejection",
        AcceptanceFindingKind.AcknowledgementAbsent => "acceptance-absent",
        AcceptanceFindingKind.AcknowledgementSlow => "acceptance-slow",
        _ => string.Empty,
    };
}
