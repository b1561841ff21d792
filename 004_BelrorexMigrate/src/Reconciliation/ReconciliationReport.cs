using Belrorex.Migrate.Bulk;

namespace Belrorex.Migrate.Reconciliation;

/// <summary>
/// Structured, JSON-serialisable summary of a completed migration run.
/// Mirrors the shape of
/// <c>belrorex-migrate</c>'s <c>ExportRunReport</c>.
/// </summary>
public sealed record ReconciliationReport
{
    /// <summary>Current schema version written by the runner.</summary>
    public const string CurrentSchemaVersion = "1.0";

    /// <summary>Schema version. Currently <c>"1.0"</c>.</summary>
    public string SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Unique identifier for this run.</summary>
    public required string ExportRunId { get; init; }

    /// <summary>Reproducible transaction time.</summary>
    public required DateTimeOffset TransactionTime { get; init; }

    /// <summary>Wall-clock duration of the run.</summary>
    public required TimeSpan Elapsed { get; init; }

    /// <summary>Source backend(s) involved.</summary>
    public required SourceDescriptor Source { get; init; }

    /// <summary>Per-resource-type counts.</summary>
    public required IReadOnlyDictionary<string, ResourceCounts> PerResource { get; init; }

    /// <summary>Recorded failures.</summary>
    public required IReadOnlyList<FailureEntry> Failures { get; init; }

    /// <summary>
    /// True when the run was de-identified.
    /// </summary>
    public bool Deidentified { get; init; }

    /// <summary>
    /// Snapshot of the de-identification options the run was executed
    /// under. <c>null</c> when <see cref="Deidentified"/> is false.
    /// </summary>
    public DeidentificationOptionsSnapshot? DeidentificationOptions { get; init; }

    /// <summary>
    /// Where on disk the paging cursor lives, or <c>null</c> when the
    /// run had no checkpoint store configured.
    /// </summary>
    public required CheckpointSummary Checkpoint { get; init; }

    /// <summary>
    /// Per-view watermarks of an incremental (<c>--since</c>) run;
    /// <c>null</c> for a full export.
    /// </summary>
    public DeltaExportSummary? Delta { get; init; }
}
