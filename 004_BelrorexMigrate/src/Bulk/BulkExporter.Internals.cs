/*
 * Reads one source view row by row, runs each row through every transformer assigned to that view,
 * counts the outcomes per resource family and appends emitted resources to shared NDJSON writers.
 * An optional recovery session can skip rows, wraps the processing of each row and is told when
 * the view ends. In delta mode each row also feeds the high-water tracker. ViewGroup holds one
 * view's transformers and its private counters, and WriterRegistry hands out one writer per family
 * under a lock.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Bulk.Writers;
using Belrorex.Migrate.Mapping;
using Belrorex.Migrate.Resume;

namespace Belrorex.Migrate.Bulk;

public sealed partial class BulkExporter
{
    private async Task ExportViewAsync(
        string viewName,
        IReadOnlyList<IExportableTransformer> transformersForView,
        ExportRequest request,
        IRowSource rowSource,
        DeltaWindow? deltaWindow,
        HighWaterMarkTracker highWaterMarks,
        Dictionary<string, MutableStats> perTypeStats,
        WriterRegistry writers,
        CancellationToken cancellationToken)
    {
        await foreach (var row in rowSource.ReadAsync(viewName, deltaWindow, cancellationToken).ConfigureAwait(false))
        {
            // Rows the recovery session flags here are neither transformed nor counted.
            if (_recovery?.ObserveAndSkip(viewName, row) == true)
            {
                continue;
            }

            if (_recovery is null)
            {
                await ProcessRowAsync(row).ConfigureAwait(false);
            }
            else
            {
                await _recovery.ProcessRowAsync(viewName, () => ProcessRowAsync(row), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        if (_recovery is not null)
        {
            // Reached only when the row stream ends without an exception.
            await _recovery.CompleteViewAsync(viewName, cancellationToken).ConfigureAwait(false);
        }

        async Task ProcessRowAsync(ResourceRow sourceRow)
        {
            // Checked before any transformer runs for the row, so a canceled export starts no new
            // row.
            cancellationToken.ThrowIfCancellationRequested();

            var rowFailed = false;

            // Every transformer for this view sees the same row; each emits its own
            // independent resource, so multi-transformer assignment is additive.
            foreach (var transformer in transformersForView)
            {
                var transformed = transformer.Transform(sourceRow);

                if (transformed.IsFailure)
                {
                    // The non-terminal rejection policy: count it, record it in the
                    // manifest, and keep exporting. Never abort the run on one bad row.
                    rowFailed = true;
                    // A failure has no resource to name a type, so it is charged to the
                    // transformer's ordinally first requested family; families {"Observation",
                    // "Condition"} charge "Condition". First needs at least one family.
                    var type = transformer.RequestedResourceFamilies.OrderBy(static t => t, StringComparer.Ordinal).First();
                    var stats = GetStats(perTypeStats, type);
                    stats.RowsRead++;
                    stats.Failures++;

                    _logger?.LogWarning("Row failed transformation in {SourceView}: {Error}", viewName, transformed.Error.Message);

                    continue;
                }

                var resource = transformed.Value;

                if (resource is null)
                {
                    // Valid "no FHIR resource from this row" (e.g. a missing optional core
                    // element) — not a failure, not an emit.
                    var type = transformer.RequestedResourceFamilies.OrderBy(static t => t, StringComparer.Ordinal).First();
                    GetStats(perTypeStats, type).RowsRead++;

                    continue;
                }

                var fhirType = resource.TypeName;
                // Counts go under the emitted resource's own type, so one row handled by a Patient
                // transformer and an Encounter transformer adds one read to each family.
                GetStats(perTypeStats, fhirType).RowsRead++;

                // In a DryRun the resource still counts as emitted, but no writer is opened and
                // nothing is written.
                if (!request.DryRun)
                {
                    var writer = writers.GetOrOpen(request, fhirType);
                    await writer.AppendAsync(resource, cancellationToken).ConfigureAwait(false);
                }

                GetStats(perTypeStats, fhirType).ResourcesEmitted++;
            }

            if (deltaWindow is not null)
            {
                // Called once per row, after all transformers have run, with rowFailed true if any
                // of them failed. Views without a delta window skip tracking.
                highWaterMarks.Observe(viewName, deltaWindow, sourceRow, rowFailed);
            }
        }
    }

    /// <summary>
    /// Creates the counters on first use of a family. The method is not synchronized, which is fine
    /// here: each view loop gets its own ViewGroup.Stats and processes its rows one at a time.
    /// </summary>
    private static MutableStats GetStats(Dictionary<string, MutableStats> perTypeStats, string fhirType)
    {
        if (!perTypeStats.TryGetValue(fhirType, out var stats))
        {
            stats = new MutableStats();
            perTypeStats[fhirType] = stats;
        }

        return stats;
    }

    private sealed class ViewGroup
    {
        public ViewGroup(string view, IReadOnlyList<IExportableTransformer> transformers)
        {
            View = view;
            Transformers = transformers;
        }

        public string View { get; }

        public IReadOnlyList<IExportableTransformer> Transformers { get; }

        /// <summary>
        /// Keys are ordinal, so family names are case-sensitive. Only this group's view loop fills
        /// the dictionary, and MergeStats reads it afterwards.
        /// </summary>
        public Dictionary<string, MutableStats> Stats { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>One writer per resource family, shared across concurrently exporting views.</summary>
    private sealed class WriterRegistry
    {
        private readonly ExportRecoverySession? _recovery;
        private readonly Dictionary<string, INdjsonWriter> _byType = new(StringComparer.Ordinal);
        private readonly object _gate = new();

        public WriterRegistry(ExportRecoverySession? recovery)
        {
            _recovery = recovery;
        }

        public INdjsonWriter GetOrOpen(ExportRequest request, string fhirType)
        {
            // The lock covers both lookup and creation, so two views that reach a new family at
            // the same moment share one writer instead of each opening its own.
            lock (_gate)
            {
                if (!_byType.TryGetValue(fhirType, out var writer))
                {
                    var path = ResourceFileNamer.PathFor(request.OutputDirectory, fhirType);
                    // A writer from the recovery session takes precedence. Otherwise a batched
                    // writer is opened at the family's path with the request's BatchSize.
                    writer = _recovery?.GetOrOpenWriter(fhirType) ?? BatchedNdjsonWriter.Open(path, request.BatchSize);
                    _byType[fhirType] = writer;
                }

                return writer;
            }
        }

        public async Task FlushAllAsync(CancellationToken cancellationToken)
        {
            foreach (var writer in Snapshot())
            {
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DisposeAllAsync()
        {
            // Exceptions from one writer are swallowed, so every remaining writer still gets a
            // dispose attempt.
            foreach (var writer in Snapshot())
            {
                try
                {
                    await writer.DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Best effort during failure cleanup.
                }
            }
        }

        private INdjsonWriter[] Snapshot()
        {
            // Copies the writers under the lock, so flush and dispose can await each writer
            // without holding the lock.
            lock (_gate)
            {
                return _byType.Values.ToArray();
            }
        }
    }

    private sealed class MutableStats
    {
        public long RowsRead;

        public long ResourcesEmitted;

        public long Failures;
    }
}
