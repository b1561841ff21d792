namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>Observes the reachability of one kind of dependency.</summary>
public interface IDependencyReachabilityProbe
{
    /// <summary>
    /// One probe per kind; a kind with no probe yields the NoProbeForKind limit.
    /// </summary>
    LoftDependencyKind Kind { get; }

    Task<DependencyObservation> ObserveAsync(
        LoftDependency dependency,
        DependencyProbeContext context,
        CancellationToken cancellationToken = default);
}
