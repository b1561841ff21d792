namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Finding cluster — a correlated group of subordinate findings along one
/// dimension, with an exemplar drill-through set for triage.
///
/// Pure value record.
/// </summary>
public sealed record LoftFindingCluster
{
    public required string Kind { get; init; }
    public required string InterfaceId { get; init; }
    public required string Dimension { get; init; }
    public required string ErrorClass { get; init; }
    public required int Count { get; init; }
    public required string DominantSeverity { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two clusters holding equal IDs in
    /// separate list instances are not equal.
    /// </summary>
    public required IReadOnlyList<string> ExemplarFindingIds { get; init; }
}
