using Belrorex.Migrate.Deidentification;

namespace Belrorex.Migrate.Execution;

/// <summary>
/// Canonical reconciliation output.
/// </summary>
public sealed record MigrateReconciliationResult(
    string SchemaVersion,
    string ExportRunId,
    DateTimeOffset TransactionTime,
    double ElapsedSeconds,
    MigrateSourceSummary Source,
    IReadOnlyDictionary<string, MigrateResourceSummary> PerResource,
    IReadOnlyList<MigrateReconciliationFailure> Failures,
    bool Deidentified,
    MigrateDeidentificationSummary? DeidentificationOptions,
    MigrateCheckpointSummary Checkpoint);

/// <summary>
/// Completion shape for a successful export run, carrying the manifest path
/// next to the canonical Reconciliation block.
/// </summary>
public sealed record MigrateRunResult(
    string ManifestPath,
    double ElapsedSeconds,
    IReadOnlyDictionary<string, MigrateResourceSummary> PerResource,
    long FailureCount,
    MigrateReconciliationResult Reconciliation);

/// <summary>
/// Command envelope: the terminal state of a run, its exit code, and the
/// result, error or recovery information that goes with that state.
/// </summary>
public sealed record MigrateRunOutcome(
    MigrateRunState State,
    int ExitCode,
    MigrateRunResult? Result,
    MigrateRunError? Error,
    MigrateRunRecovery? Recovery);

/// <summary>
/// One event describing a run outcome, with its sequence number, kind and
/// time of occurrence.
/// </summary>
public sealed record MigrateRunEvent(
    int Sequence,
    MigrateRunEventKind Kind,
    DateTimeOffset OccurredAt,
    MigrateRunOutcome? Outcome);
