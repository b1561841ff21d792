namespace Belrorex.Loft.Acceptance;

/// <summary>
/// the sweep's thresholds and budgets, named once rather than magic
/// </summary>
/// <remarks>
/// these are the testable constants the sweep and the evaluator read,
/// and they arrive as a type so a test can vary them.
/// </remarks>
public sealed record AcceptanceRules
{
    /// <summary>
    /// the most receipts one sweep evaluates
    /// </summary>
    public int ReceiptBudget { get; init; } = 100_000;

    /// <summary>
    /// how long one receipt is retained
    /// </summary>
    public TimeSpan ReceiptRetention { get; init; } = TimeSpan.FromDays(7);

    /// <summary>
    /// how long a pending transition may passively await its outcome
    /// answer before the sweep confirms it unacknowledged
    /// </summary>
    public TimeSpan AcknowledgementDeadline { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// the least observation history cross-hour evidence is judged on
    /// </summary>
    /// <remarks>
    /// twenty-four hours, because a diurnal rhythm - day against
    /// night - is real and a shorter baseline would alert on it.
    /// </remarks>
    public int MinimumBaselineHours { get; init; } = 24;

    /// <summary>
    /// the least resolved answers before a rejection rate is judged
    /// </summary>
    public int MinimumAnsweredForRateAlert { get; init; } = 20;

    /// <summary>
    /// how many standard deviations above its baseline a rate reads
    /// before it is anomalous
    /// </summary>
    public double RejectionSigmaThreshold { get; init; } = 3.0;

    /// <summary>
    /// how far an hour's rate must exceed its baseline to alert, the
    /// practical-significance half of the dual gate that a low-
    /// variance baseline's razor-thin sigma would otherwise satisfy
    /// for any trivial blip
    /// </summary>
    public double MinimumRejectionRateRise { get; init; } = 0.05;

    /// <summary>
    /// the rate floor below which a statistically anomalous blip is
    /// still not alertable
    /// </summary>
    public double MinimumAlertableRejectionRate { get; init; } = 0.10;

    /// <summary>
    /// the rate at which an anomaly alerts without acknowledgement
    /// evidence behind it
    /// </summary>
    public double CriticalRejectionRate { get; init; } = 0.50;

    /// <summary>
    /// how many confirmed non-acknowledged attempts alert
    /// </summary>
    public int MinimumUnacknowledgedToAlert { get; init; } = 3;

    /// <summary>
    /// the fraction of confirmed attempts unacknowledged that alerts
    /// above <see cref="MinimumUnacknowledgedToAlert"/>
    /// </summary>
    public double UnacknowledgedRatioThreshold { get; init; } = 0.25;

    /// <summary>
    /// the least latency observations before a dwell is judged
    /// </summary>
    public int MinimumLatencySamples { get; init; } = 20;

    /// <summary>
    /// how many standard deviations above its baseline a dwell reads
    /// before it is anomalous
    /// </summary>
    public double LatencySigmaThreshold { get; init; } = 3.0;

    /// <summary>
    /// the latency below which a statistically anomalous dwell is
    /// still not alertable
    /// </summary>
    public TimeSpan MinimumAlertableLatency { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// the most replay series one sweep evaluates
    /// </summary>
    public int SeriesBudget { get; init; } = 2_000;

    /// <summary>
    /// the most pending transitions one sweep confirms
    /// </summary>
    public int PendingBudget { get; init; } = 50_000;

    /// <summary>
    /// how long a brand-new machine is marked learning
    /// </summary>
    public TimeSpan LearningWindow { get; init; } = TimeSpan.FromDays(14);
}
