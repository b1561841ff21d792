namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// A constraint on what a reachability pass could establish, with an optional
/// dependency it applies to.
/// </summary>
public sealed record ReachabilityLimit(string Code, string Detail, string? DependencyId = null);

/// <summary>
/// One pass of the reachability evaluation.
/// </summary>
public sealed record ReachabilitySweep
{
    public required string CommissionId { get; init; }
    public required DateTimeOffset EvaluatedAtUtc { get; init; }
    public required int DeclaredCount { get; init; }
    public required int ObservedCount { get; init; }
    /// <summary>
    /// Alerts and Limits default to empty arrays when left unset, so readers get an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<ReachabilityAlert> Alerts { get; init; } = Array.Empty<ReachabilityAlert>();
    public IReadOnlyList<ReachabilityLimit> Limits { get; init; } = Array.Empty<ReachabilityLimit>();
    /// <summary>
    /// Stays false unless the pass sets it.
    /// </summary>
    public bool BaselineEstablished { get; init; }
}
