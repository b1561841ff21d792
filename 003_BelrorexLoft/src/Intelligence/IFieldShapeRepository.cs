namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Persistence layer for learned field shapes and the interface's per-leaf
/// population history, kept together so the learner can compare an observation
/// against population without a second round trip.
/// </summary>
public interface IFieldShapeRepository
{
    /// <summary>
    /// Creates the schema if absent; call before other operations.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <returns>Exact bucket count for the learning gate plus that bucket's leaf rollups.</returns>
    Task<(int BucketCount, IReadOnlyList<FieldShapeEntry> Entries)> GetBucketAsync(
        string interfaceId, string messageType, CancellationToken ct = default);

    /// <summary>
    /// Every observed (message-type, source) population for a specific leaf path within one
    /// interface, unbounded by bucket (unlike <see cref="GetBucketAsync"/>).
    /// </summary>
    Task<IReadOnlyList<FieldShapeHistoryEntry>> GetLeafHistoryAsync(
        string interfaceId, string fieldPath, CancellationToken ct = default);

    /// <summary>Batch upsert of leaf observations.</summary>
    Task LearnObservationsAsync(
        string interfaceId,
        string messageType,
        IReadOnlyList<(string Path, char Kind, string Hash)> rows,
        int maxTokensPerLeaf,
        CancellationToken ct = default);

    /// <summary>Records the leaves populated by one message within the current window, with the retention cutoff for older rows.</summary>
    Task RecordPopulationAsync(
        string interfaceId,
        string messageType,
        string? source,
        IReadOnlyCollection<string> populatedPaths,
        DateTime windowStartUtc,
        DateTime retentionCutoffUtc,
        CancellationToken ct = default);

    /// <summary>Per-leaf trailing-window presence rates, current window vs. median prior window.</summary>
    Task<IReadOnlyList<FieldPopulationEvidence>> GetPopulationEvidenceAsync(
        string interfaceId,
        string messageType,
        string? source,
        DateTime currentWindowStartUtc,
        CancellationToken ct = default);
}
