namespace Belrorex.Migrate.Resume;

/// <summary>
/// Immutable, in-memory view of a checkpoint file. Every mutation produces a
/// new instance via C# <c>with</c> expressions, so a caller holding a
/// stale reference can't accidentally diverge on-disk state from their local
/// copy — the invariant: an in-memory CheckpointState corresponds exactly to
/// the most recent successful <see cref="CheckpointStore.WriteAtomicallyAsync"/>.
/// </summary>
public sealed record CheckpointState
{
    /// <summary>
    /// Current on-disk schema revision. Bumped when checkpoint.json grows
    /// a field whose absence should invalidate an otherwise-compatible file
    /// (see <see cref="ExportRecoveryState"/> for the 1.0→1.1 rationale).
    /// </summary>
    public const string CurrentSchemaVersion = "2.0";

    /// <summary>
    /// Schema versions this binary recognises when reading a checkpoint file.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedSchemaVersions =
        new HashSet<string>(new[] { "1.0", "1.1", "2.0" }, StringComparer.Ordinal);

    /// <summary>
    /// New states are stamped with the current revision; a deserialized file keeps whatever version
    /// it was written with.
    /// </summary>
    public string SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Non-null for a delta export, holding the <c>_since</c> watermark.
    /// Null for a full export.
    /// </summary>
    public DateTimeOffset? DeltaSince { get; init; }

    /// <summary>
    /// Stable run ID reused across resume attempts so the transport
    /// layer can correlate writes to logs/metrics.
    /// </summary>
    public required string ExportRunId { get; init; }

    public required DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset LastUpdatedAt { get; init; }

    /// <summary>
    /// Keyed by ViewDefinition name. Empty map at export start; populated
    /// as ViewRunner advances batches.
    /// </summary>
    public required IReadOnlyDictionary<string, ViewCheckpoint> PerView { get; init; }

    /// <summary>
    /// For each view, the FHIR resource types it actually read at fetch time.
    /// Survives across resume runs so a resumed run can still report the
    /// types of views that do not re-run in that invocation.
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> ViewToFhirTypes { get; init; }

    /// <summary>
    /// Flat-file recovery history + pending operator decision.
    /// </summary>
    public ExportRecoveryState? Recovery { get; init; }

    /// <summary>
    /// How many rows to skip on resume for a given view. Zero if the view
    /// hasn't started or is already complete.
    /// </summary>
    public long RowsToSkipFor(string viewName, int batchSize)
    {
        // A view absent from the map, or marked complete, skips nothing; complete views are meant
        // to be filtered out through IsViewComplete.
        if (PerView.TryGetValue(viewName, out var checkpoint) && !checkpoint.Complete)
        {
            // Multiplies as long so a large batch count times batch size can't overflow int; e.g.
            // 3 completed batches of 500 skip 1500 rows. The batch size must match the one used
            // when the checkpoint was written.
            return checkpoint.LastCompletedBatch * (long)batchSize;
        }
        return 0;
    }

    public bool IsViewComplete(string viewName)
        => PerView.TryGetValue(viewName, out var checkpoint) && checkpoint.Complete;
}

/// <summary>
/// The skip count comes from LastCompletedBatch, not RowsCompleted.
/// </summary>
public sealed record ViewCheckpoint(
    int LastCompletedBatch,
    long RowsCompleted,
    bool Complete);
