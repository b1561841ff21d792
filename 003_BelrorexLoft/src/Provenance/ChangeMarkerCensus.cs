namespace Belrorex.Loft.Provenance;

/// <summary>
/// Bounded inspection projection used before maintenance. It deliberately
/// avoids returning marker rows or audit text: an operator can judge the
/// consequence of pruning the inspected oldest subject(s) without turning a
/// budgeted maintenance action into an unbounded read.
/// </summary>
public sealed record ChangeMarkerCensus {
    /// <summary>Durable representation version read from the inspected store.</summary>
    public int StorageVersion => 2;

    /// <summary>
    /// Append-only legacy row counts hidden from the normal projected history
    /// by an older schema or process. They are opaque in the shared store and
    /// must remain operator-visible.
    /// </summary>
    public IReadOnlyDictionary<string, long> UnverifiedLegacyRows { get; init; } =
        new Dictionary<string, long>();

    /// <summary>True when any legacy row family is outside the normal inspection window.</summary>
    public bool HasUnverifiedLegacyHistory => UnverifiedLegacyRows.Values.Any(count => count > 0);

    /// <summary>
    /// AtBudget turns true once SubjectCount equals SubjectBudget, but RetainedRowsOverBudget needs
    /// it to exceed the budget, so a full store is not yet flagged for catch-up.
    /// </summary>
    public required int SubjectCount { get; init; }
    public required int SubjectBudget { get; init; }
    public required long MarkerCount { get; init; }
    public IReadOnlyDictionary<ChangeSubjectKind, int> MarkersByKind { get; init; } =
        new Dictionary<ChangeSubjectKind, int>();
    public IReadOnlyDictionary<ChangeSide, int> MarkersBySide { get; init; } =
        new Dictionary<ChangeSide, int>();

    /// <summary>
    /// MarkerBudget and RefusedSubjectBudget are not required and default to zero, so any positive
    /// marker or refused-subject count reports RetainedRowsOverBudget unless they are set.
    /// </summary>
    public int RefusedSubjectCount { get; init; }
    public int MarkerBudget { get; init; }
    public int RefusedSubjectBudget { get; init; }
    public long RefusalObservations { get; init; }
    public long RefusalOverflowObservations { get; init; }

    public long MarkersPruned { get; init; }

    /// <summary>
    /// The coverage pass and interval budgets also feed RetainedRowsOverBudget, with the same zero
    /// default; CoverageMaxGap and CoverageFloorUtc do not.
    /// </summary>
    public long CoveragePassCount { get; init; }
    public long CoverageIntervalCount { get; init; }
    public int CoveragePassBudget { get; init; }
    public int CoverageIntervalBudget { get; init; }
    public TimeSpan CoverageMaxGap { get; init; }
    public DateTime? CoverageFloorUtc { get; init; }

    /// <summary>True when the number of remembered changed subjects is exhausted.</summary>
    public bool AtBudget => SubjectCount >= SubjectBudget;

    /// <summary>
    /// True when a store far enough behind that a normal contraction budget is
    /// insufficient needs an explicit maintenance catch-up.
    /// </summary>
    public bool RetainedRowsOverBudget =>
        SubjectCount > SubjectBudget
        || MarkerCount > MarkerBudget
        || RefusedSubjectCount > RefusedSubjectBudget
        || CoveragePassCount > CoveragePassBudget
        || CoverageIntervalCount > CoverageIntervalBudget;
}
