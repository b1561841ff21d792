namespace Belrorex.Loft.Provenance;

/// <summary>
/// All times in this store are UTC by name only. DateTime does not enforce that, so callers must
/// pass UTC values.
/// </summary>
public interface IChangeMarkerStore
{
    Task<ChangeEvidenceWindow> ReadChangeEvidenceAsync(string interfaceId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
    /// <summary>
    /// Returns the id that CompleteCoveragePassAsync later takes as passId.
    /// </summary>
    Task<long> BeginCoveragePassAsync(DateTime atUtc, CancellationToken ct = default);
    Task<bool> CompleteCoveragePassAsync(long passId, IReadOnlyList<ChangeObservation> readings,
        bool sourcesComplete, CancellationToken ct = default);
    /// <summary>
    /// This overload takes a range. The overload taking one instant is documented separately.
    /// </summary>
    Task<bool> HasCoverageAsync(string interfaceId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
    Task<ChangeMarker> ObserveVersionAsync(
        ChangeSubject subject,
        ChangeSide side,
        VersionToken version,
        ChangeDetection detection,
        DateTime observedAtUtc,
        int subjectBudget,
        CancellationToken ct = default);

    Task<IReadOnlyList<ChangeMarker>> GetInterfaceMarkersAsync(
        string interfaceId,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Not filtered by interface, unlike GetInterfaceMarkersAsync.
    /// </summary>
    Task<IReadOnlyList<ChangeMarker>> GetDeploymentMarkersAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct = default);

    /// <summary>
    /// True when the store has collected any coverage for this interface whose probed
    /// range reaches at least <paramref name="asOfUtc"/>.
    /// </summary>
    Task<bool> HasCoverageAsync(string interfaceId, DateTime asOfUtc, CancellationToken ct = default);

    /// <summary>
    /// Takes the same subjectBudget parameter as ObserveVersionAsync.
    /// </summary>
    Task<ChangeMarkerCensus> GetChangeMarkerCensusAsync(int subjectBudget, CancellationToken ct = default);

    /// <summary>Delete change markers (and their evidence) observed before the cutoff. Coverage is untouched.</summary>
    Task<int> PurgeChangeMarkersOlderThanAsync(TimeSpan retention, CancellationToken ct = default);
}
