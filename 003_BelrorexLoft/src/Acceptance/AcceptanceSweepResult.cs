namespace Belrorex.Loft.Acceptance;

/// <summary>
/// the findings one sweep produced, and the census that backs the
/// closed world
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Findings"/> is the complete set over every series the
/// sweep evaluated, with its immature ones included as
/// <see cref="AcceptanceFindingKind.Learning"/>: a consumer that holds
/// its prior clock state across sweeps must see immaturity to know
/// when a series matures.
/// </para>
/// <para>
/// <see cref="Census"/> is the examination record the sweep is obliged
/// to carry. the reconciler refuses to produce an empty clock set from
/// a <see cref="Findings"/> set without it - silence is not established
/// by an empty list.
/// </para>
/// </remarks>
public sealed record AcceptanceSweepResult
{
    /// <summary>
    /// the hour the sweep evaluated, strictly before the latest
    /// complete one
    /// </summary>
    /// <remarks>
    /// strictly before rather than equal to: a clock's
    /// <see cref="AcceptanceClocks.LastEvaluatedHour"/> initialises to
    /// the latest complete hour at the substrate's start precisely so
    /// startup evaluates no historical hour and replays no stale
    /// outcome as a transition - that default is only safe while the
    /// sweep never produces findings for the instant it was seeded
    /// with.
    /// </remarks>
    public required DateTime EvaluatedHour { get; init; }

    /// <summary>
    /// every evaluated series' (and pending transition's) finding,
    /// assessable and learning alike
    /// </summary>
    public required IReadOnlyList<AcceptanceFinding> Findings { get; init; }

    /// <summary>
    /// what the sweep examined and what it withheld
    /// </summary>
    /// <remarks>
    /// required, so composing a result without the examination record
    /// is a compile error rather than a silent closed-world failure.
    /// </remarks>
    public required AcceptanceSeriesCensus Census { get; init; }

    /// <summary>
    /// how many pending transitions the sweep expired
    /// </summary>
    public int ExpiredPending { get; init; }

    /// <summary>
    /// the findings the host must turn into alerts, ordered for
    /// determinism and first-to-first correspondence with
    /// <see cref="ToAlerts"/>
    /// </summary>
    public IReadOnlyList<AcceptanceFinding> Alertable =>
        [.. Findings.Where(f => f.IsAlertable).OrderBy(f => f.Kind switch
        {
            AcceptanceFindingKind.RejectionSpike => 1,
            AcceptanceFindingKind.AcknowledgementAbsent => 0,
            _ => 2
        }).ThenBy(f => f.Key.ToString(), StringComparer.Ordinal)];

    /// <summary>
    /// how many findings are still learning
    /// </summary>
    public int LearningCount =>
        Findings.Count(f => f.Kind == AcceptanceFindingKind.Learning);

    /// <summary>
    /// the alerts for exactly the assessable findings, in
    /// <see cref="Alertable"/> order
    /// </summary>
    public IReadOnlyList<Loft.Alerts.LoftAlert> ToAlerts(IAcceptanceEvaluator evaluator) =>
        [.. Alertable.Select(evaluator.ToAlert).Where(alert => alert is not null).Select(alert => alert!)];
}
