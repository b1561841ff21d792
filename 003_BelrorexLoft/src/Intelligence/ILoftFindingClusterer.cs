namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Groups independent findings by the fields that make them the same systemic
/// problem (<see cref="LoftFindingCluster"/>), so an operator reviews a cluster
/// once instead of scanning its members one at a time.
/// </summary>
public interface ILoftFindingClusterer
{
    /// <summary>
    /// Clusters recent persisted fingerprints. Returns an empty list (never
    /// null) when nothing recurs. A sustained flood of one systemic defect is
    /// still one or more clusters, not an unbounded stream of findings.
    /// </summary>
    /// <param name="window">Lookback window.</param>
    /// <param name="interfacePath">Optional interface filter; null/empty means all interfaces.</param>
    /// <param name="minClusterSize">Minimum findings per returned cluster.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<LoftFindingCluster>> ClusterAsync(
        TimeSpan window,
        string? interfacePath,
        int minClusterSize,
        CancellationToken ct = default);
}
