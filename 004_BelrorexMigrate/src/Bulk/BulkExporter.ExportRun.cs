/*
 * Chooses which registered transformers a request runs, drives the export when several views may
 * run at once, and folds per-view counters into one per-family table. SelectAdapter filters the
 * constructor's transformer list by adapter key. ExportViewsConcurrentlyAsync starts one task per
 * view group, throttles the tasks with a semaphore and shares a linked token, so the first real
 * failure cancels the rest. MergeStats runs afterwards, when no group is still writing to its own
 * Stats.
 */
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;

namespace Belrorex.Migrate.Bulk;

public sealed partial class BulkExporter
{
    /// <summary>
    /// Resolves which adapter(s) to run for this request. A specific
    /// <see cref="ExportRequest.SourceAdapter"/> selects exactly that adapter; otherwise the
    /// single registered adapter runs.
    /// </summary>
    private IReadOnlyList<IExportableTransformer> SelectAdapter(ExportRequest request, out Error? error)
    {
        error = null;

        // Distinct keys in ordinal order, used for the default case and the error text; keys "b",
        // "a", "a" give the text "Available: a, b."
        var availableAdapters = _transformers
            .Select(t => t.AdapterKey)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static k => k, StringComparer.Ordinal)
            .ToArray();

        if (string.IsNullOrWhiteSpace(request.SourceAdapter))
        {
            // With no adapter named and exactly one distinct key, every registered transformer
            // belongs to that key, so the whole list is returned. Zero keys or several keys give a
            // validation error and an empty list.
            if (availableAdapters.Length == 1)
            {
                return _transformers;
            }

            error = Error.Validation(
                availableAdapters.Length == 0
                    ? "No source adapters are registered."
                    : $"Multiple source adapters are registered; specify which to run. Available: {string.Join(", ", availableAdapters)}.",
                nameof(ExportRequest.SourceAdapter));

            return [];
        }

        var selected = _transformers
            .Where(t => string.Equals(t.AdapterKey, request.SourceAdapter, StringComparison.Ordinal))
            .ToArray();

        if (selected.Length == 0)
        {
            error = Error.Validation(
                availableAdapters.Length == 0
                    ? "No source adapters are registered."
                    : $"No source adapter '{request.SourceAdapter}' is registered. Available: {string.Join(", ", availableAdapters)}.",
                nameof(ExportRequest.SourceAdapter));

            return [];
        }

        return selected;
    }

    private async Task ExportViewsConcurrentlyAsync(
        IReadOnlyList<ViewGroup> viewGroups,
        int degree,
        ExportRequest request,
        IRowSource rowSource,
        IReadOnlyDictionary<string, DeltaWindow> deltaPlan,
        HighWaterMarkTracker highWaterMarks,
        WriterRegistry writers,
        CancellationToken cancellationToken)
    {
        // Linked to the caller's token, so either an outside cancellation or a failing group stops
        // all other groups, including groups still waiting for a slot.
        using var failFast = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var throttle = new SemaphoreSlim(degree, degree);
        var tasks = new Task[viewGroups.Count];

        async Task ExportGroupAsync(ViewGroup group)
        {
            // The wait sits outside the try. A wait canceled by failFast throws before it takes a
            // slot, so the finally never releases a slot the group does not hold.
            await throttle.WaitAsync(failFast.Token).ConfigureAwait(false);

            try
            {
                await ExportViewAsync(
                    group.View,
                    group.Transformers,
                    request,
                    rowSource,
                    deltaPlan.GetValueOrDefault(group.View),
                    highWaterMarks,
                    group.Stats,
                    writers,
                    failFast.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellations are excluded, so a group stopped by another group's failure does
                // not cancel again; only a real error cancels the shared token.
                failFast.Cancel();
                throw;
            }
            finally
            {
                throttle.Release();
            }
        }

        for (var i = 0; i < viewGroups.Count; i++)
        {
            tasks[i] = ExportGroupAsync(viewGroups[i]);
        }

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch
        {
            // Re-surface the first real failure rather than a secondary cancellation so the
            // Result carries the actual export error.
            foreach (var task in tasks)
            {
                // Only faulted tasks have a non-null Exception. Flatten unwraps nested aggregates,
                // and the first non-cancellation error in task order is rethrown with its original
                // stack.
                var realFailure = task.Exception?.Flatten().InnerExceptions
                    .FirstOrDefault(static e => e is not OperationCanceledException);

                if (realFailure is not null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(realFailure).Throw();
                }
            }

            // If every task failed only through cancellation, the cancellation reaches
            // ExportAsync, which reports a canceled export.
            throw;
        }
    }

    /// <summary>
    /// Adds counters by family across groups; two groups that read 3 and 2 Patient rows give 5.
    /// </summary>
    private static void MergeStats(IReadOnlyList<ViewGroup> viewGroups, Dictionary<string, MutableStats> perTypeStats)
    {
        foreach (var group in viewGroups)
        {
            foreach (var (fhirType, stats) in group.Stats)
            {
                var target = GetStats(perTypeStats, fhirType);
                target.RowsRead += stats.RowsRead;
                target.ResourcesEmitted += stats.ResourcesEmitted;
                target.Failures += stats.Failures;
            }
        }
    }
}
