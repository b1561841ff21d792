/*
 * Immutable records holding per-resource counts, failure details, deidentification settings and
 * checkpoint state, each with value-based equality from its record declaration.
 */
namespace Belrorex.Migrate.Reconciliation;

public sealed record ResourceCounts(long RowsRead, long ResourcesEmitted, long Failures, string NdjsonPath);
public sealed record FailureEntry(string Resource, string RowKey, string ErrorCode, string ErrorMessage, string ViewName, DateTimeOffset Timestamp);
public sealed record DeidentificationOptionsSnapshot(string SaltFingerprint, int DateShiftDays);
public sealed record CheckpointSummary(bool Completed, bool Resumed, string? LastCheckpointPath);
/// <summary>
/// Nothing in these types keeps the Failures list in step with the Failures count in each
/// ResourceCounts entry.
/// </summary>
public sealed record ReconciliationSnapshot(IReadOnlyDictionary<string, ResourceCounts> PerResource, IReadOnlyList<FailureEntry> Failures);
