/*
 * Accumulates, per resource type, counts of rows read, resources emitted and failures, plus an
 * ordered queue of failure entries, from concurrent callers, and turns them into a snapshot or a
 * final report. Each Record method creates the type's counter object on first use and increments
 * one field atomically. A snapshot passed to the constructor seeds the counters and failure queue,
 * so counting resumes from saved totals. Snapshot and Build take no lock, so a call made while
 * recording continues can see counts taken at slightly different moments.
 */
using System.Linq;
using Belrorex.Core;

namespace Belrorex.Migrate.Reconciliation;

/// <summary>
/// Thread-safe in-process accumulator for per-type reconciliation counters and the failure log.
/// <para>
/// Counters use <see cref="System.Threading.Interlocked"/> for cheap concurrent increments.
/// The failure log uses a lock-free <see cref="System.Collections.Concurrent.ConcurrentQueue{T}"/>.
/// Construction from an existing snapshot seeds the initial state for resume.
/// </para>
/// </summary>
public sealed class ReconciliationReporter : IReconciliationReporter
{
    /// <summary>
    /// Counters are plain fields rather than properties because Interlocked needs them by ref and
    /// by in; the atomic 64-bit reads also keep a long from tearing on 32-bit platforms.
    /// </summary>
    private sealed class MutableCounts
    {
        public long RowsRead;
        public long ResourcesEmitted;
        public long Failures;
    }

    /// <summary>
    /// Keys are compared ordinally, so "Patient" and "patient" are counted separately.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, MutableCounts> _perType
        = new(System.StringComparer.Ordinal);

    private readonly System.Collections.Concurrent.ConcurrentQueue<FailureEntry> _failures = new();

    /// <summary>
    /// Initialises a reporter, optionally seeding counters and failures from a
    /// <see cref="ReconciliationSnapshot"/> (used for resume from a prior checkpoint).
    /// </summary>
    public ReconciliationReporter(ReconciliationSnapshot? snapshot = null)
    {
        if (snapshot is null)
            return;

        // Each saved entry becomes a fresh counter object, so later increments continue from it: a
        // saved RowsRead of 100 becomes 101 after the next RecordRowRead. The saved NdjsonPath is
        // not kept.
        foreach (var (rt, counts) in snapshot.PerResource)
        {
            _perType[rt] = new MutableCounts
            {
                RowsRead       = counts.RowsRead,
                ResourcesEmitted = counts.ResourcesEmitted,
                Failures       = counts.Failures,
            };
        }

        // Restored failures are enqueued before any new ones, so they come first in later
        // snapshots and reports.
        foreach (var entry in snapshot.Failures)
            _failures.Enqueue(entry);
    }

    /// <inheritdoc/>
    public ReconciliationSnapshot Snapshot()
    {
        // Unlike Build, the path here is always the type name plus ".ndjson", for example
        // "Patient.ndjson".
        var perType = _perType.ToDictionary(
            pair => pair.Key,
            pair => new ResourceCounts(
                RowsRead:        System.Threading.Interlocked.Read(in pair.Value.RowsRead),
                ResourcesEmitted: System.Threading.Interlocked.Read(in pair.Value.ResourcesEmitted),
                Failures:        System.Threading.Interlocked.Read(in pair.Value.Failures),
                NdjsonPath:      pair.Key + ".ndjson"),
            System.StringComparer.Ordinal);

        // ToArray copies the queue's current entries in enqueue order.
        return new ReconciliationSnapshot(perType, _failures.ToArray());
    }

    /// <inheritdoc/>
    public void RecordRowRead(string resourceType)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(resourceType);
        // Under contention GetOrAdd may run the factory more than once, but only one counter
        // object is stored and returned to every caller, so no increment is lost.
        var counts = _perType.GetOrAdd(resourceType, _ => new MutableCounts());
        System.Threading.Interlocked.Increment(ref counts.RowsRead);
    }

    /// <inheritdoc/>
    public void RecordResourceEmitted(string resourceType, string resourceId, string sourceRowKey)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(resourceType);
        var counts = _perType.GetOrAdd(resourceType, _ => new MutableCounts());
        System.Threading.Interlocked.Increment(ref counts.ResourcesEmitted);
    }

    /// <inheritdoc/>
    public void RecordFailure(string resourceType, string sourceRowKey, Error error, string viewName)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(resourceType);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(sourceRowKey);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(viewName);

        var counts = _perType.GetOrAdd(resourceType, _ => new MutableCounts());
        System.Threading.Interlocked.Increment(ref counts.Failures);

        _failures.Enqueue(new FailureEntry(
            Resource:      resourceType,
            RowKey:        sourceRowKey,
            ErrorCode:     string.IsNullOrEmpty(error.Code) ? "UNKNOWN" : error.Code,
            ErrorMessage:  error.Message ?? string.Empty,
            ViewName:      viewName,
            Timestamp:     System.DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Builds the final sorted <see cref="ReconciliationReport"/> from accumulated
    /// counters, the resolved source descriptor, and operational options.
    /// </summary>
    public ReconciliationReport Build(
        string exportRunId,
        System.DateTimeOffset transactionTime,
        System.TimeSpan elapsed,
        SourceDescriptor source,
        bool deidentified,
        DeidentificationOptionsSnapshot? deidentOptions,
        CheckpointSummary checkpoint,
        System.Collections.Generic.IReadOnlyDictionary<string, string> ndjsonPathByType,
        Belrorex.Migrate.Bulk.DeltaExportSummary? delta = null)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(exportRunId);
        System.ArgumentNullException.ThrowIfNull(source);
        System.ArgumentNullException.ThrowIfNull(checkpoint);
        System.ArgumentNullException.ThrowIfNull(ndjsonPathByType);

        // Build sorted PerResource dictionary.
        var perResourceSorted = new System.Collections.Generic.SortedDictionary<string, ResourceCounts>(
            System.StringComparer.Ordinal);
        // The sorted dictionary orders types by ordinal comparison, so "Observation" precedes
        // "Patient" and uppercase names precede lowercase ones.
        foreach (var (rt, mutable) in _perType)
        {
            // A path from the mapping wins; a type missing from it falls back to "<type>.ndjson".
            // Types present only in the mapping and never recorded do not appear in the report.
            var ndjsonFile = ndjsonPathByType.TryGetValue(rt, out var path) ? path : rt + ".ndjson";
            perResourceSorted[rt] = new ResourceCounts(
                RowsRead:        System.Threading.Interlocked.Read(in mutable.RowsRead),
                ResourcesEmitted: System.Threading.Interlocked.Read(in mutable.ResourcesEmitted),
                Failures:        System.Threading.Interlocked.Read(in mutable.Failures),
                NdjsonPath:      ndjsonFile);
        }

        // Failures keep queue order, so entries restored from a snapshot precede those recorded in
        // this run.
        return new ReconciliationReport
        {
            SchemaVersion        = ReconciliationReport.CurrentSchemaVersion,
            ExportRunId          = exportRunId,
            TransactionTime      = transactionTime,
            Elapsed              = elapsed,
            Source               = source,
            PerResource          = perResourceSorted,
            Failures             = _failures.ToArray(),
            Deidentified         = deidentified,
            DeidentificationOptions = deidentOptions,
            Checkpoint           = checkpoint,
            Delta                = delta,
        };
    }
}
