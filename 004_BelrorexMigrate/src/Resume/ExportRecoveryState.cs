/*
 * Groups recorded export state: a request digest, output checkpoints and source digests keyed by
 * string, and a reconciliation snapshot.
 */
using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Bulk.Writers;
using Belrorex.Migrate.Reconciliation;

namespace Belrorex.Migrate.Resume;

/// <summary>
/// The de-identification and delta cursor state are optional and default to null.
/// </summary>
public sealed record ExportRecoveryState(
    string RequestDigest,
    IReadOnlyDictionary<string, OutputCheckpoint> Outputs,
    IReadOnlyDictionary<string, string> SourceDigests,
    ReconciliationSnapshot Reconciliation,
    ProtectedDeidentificationState? Deidentification = null, DeltaCursorCheckpoint? Delta = null);
