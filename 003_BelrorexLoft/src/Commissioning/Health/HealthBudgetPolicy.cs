namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// The budgets a producer's assertions are held to, in rolling observations.
/// </summary>
public sealed record HealthBudgetPolicy
{
    /// <summary>Consecutive breaching observations needed to open an alert.</summary>
    public int ConsecutiveObservationsToAlert { get; init; } = 2;

    /// <summary>Consecutive clear observations needed to close an alert.</summary>
    public int ConsecutiveObservationsToRecover { get; init; } = 2;

    /// <summary>The fraction of an assertion's declared latency budget an observation
    /// may spend.</summary>
    public double LatencyBudgetFraction { get; init; } = 0.8;

    /// <summary>The ratio of the window's observations that must exceed the latency
    /// budget for the latency budget to count as breached.</summary>
    public double LatencyBreachRatio { get; init; } = 0.5;

    /// <summary>The ratio of the window's observations that must fail for the error
    /// budget to count as breached.</summary>
    public double ErrorBudgetFailureRatio { get; init; } = 0.5;

    /// <summary>Observations needed before a rolling-window ratio budget evaluates.</summary>
    public int MinimumSamplesForRatioBudgets { get; init; } = 4;

    /// <summary>Observations retained per assertion for the budget evaluations.</summary>
    public int RollingWindowSize { get; init; } = 10;

    /// <summary>The backlog depth budget.</summary>
    public int BacklogDepthBudget { get; init; } = 25;
}

/// <summary>
/// One assertion's producer-level health, carried between observations. The
/// <see cref="Window"/> is the rolling history the budget evaluations read.
/// </summary>
public sealed record AssertionHealthState
{
    /// <summary>The assertion's identifier.</summary>
    public required string AssertionId { get; init; }

    /// <summary>Consecutive drift observations in force now.</summary>
    public int ConsecutiveDrift { get; init; }

    /// <summary>Consecutive holding observations in force now.</summary>
    public int ConsecutiveHolding { get; init; }

    /// <summary>The open alert's code, or <see langword="null"/> when the assertion is
    /// not alerting.</summary>
    public string? OpenAlertCode { get; init; }

    /// <summary>The rolling observation history the budget evaluations read.</summary>
    public IReadOnlyList<RollingSample> Window { get; init; } = [];

    /// <summary>Whether an alert is open on this assertion.</summary>
    public bool IsAlerting => OpenAlertCode is not null;
}

/// <summary>One observation, reduced to the shape the budget evaluations read.</summary>
public readonly record struct RollingSample(bool Observable, bool LatencyBreached);

/// <summary>One observation's judgment against the producer-level budgets: the
/// updated state, the transition it carries, and a statement of what was evaluated.</summary>
/// <param name="State">The assertion's state after this observation.</param>
/// <param name="Kind">The alert transition this observation carries, or
/// <see langword="null"/> when there is none.</param>
/// <param name="Code">The alert or recovery code to emit, or <see langword="null"/> with
/// <paramref name="Kind"/>.</param>
/// <param name="Detail">Human-readable summary of what was evaluated.</param>
/// <param name="ConfirmingObservations">The consecutive observations that evidenced
/// the verdict.</param>
public sealed record BudgetVerdict(
    AssertionHealthState State,
    HealthAlertKind? Kind,
    string? Code,
    string? Detail,
    int ConfirmingObservations);
