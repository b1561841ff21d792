namespace Belrorex.Loft.Provenance;

/// <summary>Operational bounds for change memory, projection, and proof.</summary>
public sealed record ChangeProvenanceRules
{
    /// <summary>Immutable facts awaiting projection in one pass.</summary>
    public int ProjectionPendingBudget { get; init; } = 32;

    /// <summary>Pending facts grouped per source replay job.</summary>
    public int ProjectionReplayBatch { get; init; } = 4;

    /// <summary>
    /// Upper count of change markers held in change memory, defaulting to 100000; MarkerRetention
    /// sets their separate age bound of 400 days.
    /// </summary>
    public int MarkerBudget { get; init; } = 100000;

    /// <summary>One source cannot consume the whole terminal-failure memory.</summary>
    public int RefusedSubjectBudget { get; init; } = 500;

    /// <summary>Coverage passes kept before the oldest is pruned.</summary>
    public int CoveragePassBudget { get; init; } = 10000;

    /// <summary>Coverage intervals kept before the oldest are pruned; two per pass plus headroom.</summary>
    public int CoverageIntervalBudget { get; init; } = 10000;

    /// <summary>Coverage passes older than this are pruned; re-added files need fresh proof beyond it.</summary>
    public TimeSpan CoverageRetention { get; init; } = TimeSpan.FromDays(400);

    /// <summary>A gap longer than this between passes splits coverage intervals.</summary>
    public TimeSpan CoverageMaxGap { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Backward bound from a change marker to matching candidate metadata facts.</summary>
    public TimeSpan AttributionWindow { get; init; } = TimeSpan.FromHours(24);

    /// <summary>Coverage rows rendered for any one query.</summary>
    public int SubjectBudget { get; init; } = 500;

    /// <summary>A marker older than this stops rendering; its pass loses coverage proof with it.</summary>
    public TimeSpan MarkerRetention { get; init; } = TimeSpan.FromDays(400);

    /// <summary>Minimum wall-clock interval between automatic change sweeps, when each source's cadence allows.</summary>
    public TimeSpan SweepInterval { get; init; } = TimeSpan.FromMinutes(5);
}
