/*
 * Validates an export request, picks the transformers for the requested resource families, groups
 * them by source view and exports the views either in sequence or through the concurrent path. The
 * counters then come from the view groups, or from the recovery session's snapshot when a session
 * is present. Next the writers are flushed and disposed, and the per-family summaries and the
 * manifest are written. The result carries the manifest path, the elapsed time and, for delta
 * runs, the high-water summary. Validation problems, cancellation and exceptions during the view
 * exports come back as failed Results.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Manifest;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Bulk.Writers;
using Belrorex.Migrate.Mapping;
using Belrorex.Migrate.Resume;

namespace Belrorex.Migrate.Bulk;

/// <summary>
/// The concrete <see cref="IBulkExporter"/>: reads source view(s) through <see cref="IRowSource"/>,
/// transforms each row through every transformer that claims its source view, writes one
/// NDJSON file per resource family, maintains the high-water marks, and writes
/// the <c>manifest.json</c> under <see cref="ManifestBuilder.ManifestName"/>. Multiple views
/// export concurrently when <see cref="ExportRequest.Parallelism"/> exceeds one. The core-mapping
/// adapter and any future breadth adapter both supply <see cref="IExportableTransformer"/>s
/// through the same seam.
/// </summary>
public sealed partial class BulkExporter : IBulkExporter
{
    private readonly IRowSourceFactory _rowSourceFactory;
    private readonly IReadOnlyList<IExportableTransformer> _transformers;
    private readonly ILogger<BulkExporter>? _logger;
    private readonly ExportRecoverySession? _recovery;
    private readonly DeltaLoadPlanner _deltaPlanner;

    public BulkExporter(
        IRowSourceFactory rowSourceFactory,
        IEnumerable<IExportableTransformer> transformers,
        ILogger<BulkExporter>? logger = null,
        ExportRecoverySession? recovery = null,
        DeltaLoadPlanner? deltaPlanner = null)
    {
        ArgumentNullException.ThrowIfNull(rowSourceFactory);
        ArgumentNullException.ThrowIfNull(transformers);

        _rowSourceFactory = rowSourceFactory;
        // Materialized once, so SelectAdapter and later filtering work over a fixed list rather
        // than re-running the caller's sequence.
        _transformers = transformers.ToArray();
        _logger = logger;
        _recovery = recovery;
        _deltaPlanner = deltaPlanner ?? new DeltaLoadPlanner();
    }

    public async Task<Result<ExportResult>> ExportAsync(ExportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The checks run in order and return the first problem; a blank connection string together
        // with a zero BatchSize reports only the connection string.
        if (string.IsNullOrWhiteSpace(request.ConnectionString))
        {
            return Result<ExportResult>.Failure(Error.Validation("ExportRequest.ConnectionString is required.", nameof(ExportRequest.ConnectionString)));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            return Result<ExportResult>.Failure(Error.Validation("ExportRequest.OutputDirectory is required.", nameof(ExportRequest.OutputDirectory)));
        }

        if (request.Resources is null || request.Resources.Count == 0)
        {
            return Result<ExportResult>.Failure(Error.Validation("ExportRequest.Resources must contain at least one resource family.", nameof(ExportRequest.Resources)));
        }

        if (request.BatchSize <= 0)
        {
            return Result<ExportResult>.Failure(Error.Validation("ExportRequest.BatchSize must be positive.", nameof(ExportRequest.BatchSize)));
        }

        if (request.Parallelism <= 0)
        {
            return Result<ExportResult>.Failure(Error.Validation("ExportRequest.Parallelism must be positive.", nameof(ExportRequest.Parallelism)));
        }

        // Created before adapter selection and transformer matching, so the directory exists even
        // when those steps then fail.
        Directory.CreateDirectory(request.OutputDirectory);

        // When a recovery session is present, its start time is used, so the manifest's
        // transaction time matches the session rather than this call.
        var transactionTime = _recovery?.StartedAt ?? DateTimeOffset.UtcNow;
        var stopwatch = Stopwatch.StartNew();

        var selected = SelectAdapter(request, out var error);

        if (error is not null)
        {
            return Result<ExportResult>.Failure(error);
        }

        // An ordinal set matches family names case-sensitively, so "patient" does not select a
        // transformer that requests "Patient".
        var requested = new HashSet<string>(request.Resources, StringComparer.Ordinal);

        // Group selected transformers by source view so each view is read once and every
        // transformer for it shares that read. Views run concurrently up to Parallelism.
        var transformersForRequest = selected
            .Where(t => t.RequestedResourceFamilies.Any(requested.Contains))
            .ToArray();

        if (transformersForRequest.Length == 0)
        {
            return Result<ExportResult>.Failure(
                Error.Validation(
                    $"No transformers registered for requested resources: {string.Join(", ", request.Resources)}.",
                    nameof(ExportRequest.Resources)));
        }

        // The plan maps each source view to a delta window. Views missing from the plan get null
        // from GetValueOrDefault, so no high-water tracking is done for them. A planner failure
        // ends the export before any rows are read.
        var deltaPlanResult = _deltaPlanner.Plan(request.Since, transformersForRequest);

        if (deltaPlanResult.IsFailure)
        {
            return Result<ExportResult>.Failure(deltaPlanResult.Error);
        }

        var deltaPlan = deltaPlanResult.Value;
        var highWaterMarks = new HighWaterMarkTracker();

        // Transformers on views "a", "a" and "b" form two groups, so view "a" is read once for
        // both of its transformers.
        var viewGroups = transformersForRequest
            .GroupBy(t => t.SourceView, StringComparer.Ordinal)
            .Select(g => new ViewGroup(g.Key, g.ToArray()))
            .ToArray();

        var perTypeStats = new Dictionary<string, MutableStats>(StringComparer.Ordinal);
        // Shared by all views, so each family has one writer however many views emit it.
        var writers = new WriterRegistry(_recovery);

        try
        {
            if (_recovery is not null)
            {
                // Runs before the row source is created and receives the same tracker and delta
                // plan that the export then uses.
                await _recovery.PrepareAsync(transformersForRequest, cancellationToken, highWaterMarks, deltaPlan).ConfigureAwait(false);
            }

            var rowSource = _rowSourceFactory.Create(request.ConnectionString);

            // The degree never exceeds the number of groups. Parallelism 4 with 2 groups gives 2,
            // while Parallelism 1 or a single group takes the sequential path.
            var degree = Math.Min(request.Parallelism, Math.Max(viewGroups.Length, 1));

            if (degree == 1)
            {
                foreach (var group in viewGroups)
                {
                    // The sequential path checks for cancellation between views as well as before
                    // each row.
                    cancellationToken.ThrowIfCancellationRequested();

                    await ExportViewAsync(
                        group.View,
                        group.Transformers,
                        request,
                        rowSource,
                        deltaPlan.GetValueOrDefault(group.View),
                        highWaterMarks,
                        group.Stats,
                        writers,
                        cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                await ExportViewsConcurrentlyAsync(
                    viewGroups,
                    degree,
                    request,
                    rowSource,
                    deltaPlan,
                    highWaterMarks,
                    writers,
                    cancellationToken).ConfigureAwait(false);
            }

            MergeStats(viewGroups, perTypeStats);

            if (_recovery is not null)
            {
                // With a recovery session, the merged counts are discarded and the session's
                // per-resource totals become the reported figures.
                perTypeStats.Clear();

                foreach (var (fhirType, counts) in _recovery.Snapshot.PerResource)
                {
                    perTypeStats[fhirType] = new MutableStats
                    {
                        RowsRead = counts.RowsRead,
                        ResourcesEmitted = counts.ResourcesEmitted,
                        Failures = counts.Failures
                    };
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation or failure the writers are disposed but not flushed.
            await writers.DisposeAllAsync().ConfigureAwait(false);
            return Result<ExportResult>.Failure(Error.Validation("Export was canceled before completion.", "cancellation"));
        }
        catch (Exception e)
        {
            // Operational failures map onto the shared Result contract; only programmer
            // errors (ArgumentNullException and the like) are allowed to throw.
            await writers.DisposeAllAsync().ConfigureAwait(false);

            return Result<ExportResult>.Failure(Error.Validation($"Export failed: {e.Message}", "exception"));
        }

        // Flushing, disposal and the manifest write sit outside the try, so an exception from them
        // reaches the caller instead of becoming a failed Result.
        await writers.FlushAllAsync(cancellationToken).ConfigureAwait(false);
        await writers.DisposeAllAsync().ConfigureAwait(false);

        var perResource = new Dictionary<string, ResourceExportSummary>(StringComparer.Ordinal);

        foreach (var (fhirType, stats) in perTypeStats)
        {
            // Each counted family gets a file path, even a family with no emitted resources or one
            // counted during a DryRun.
            perResource[fhirType] = new ResourceExportSummary(
                stats.RowsRead,
                stats.ResourcesEmitted,
                stats.Failures,
                ResourceFileNamer.PathFor(request.OutputDirectory, fhirType));
        }

        var manifest = ManifestBuilder.Build(request, transactionTime, perResource);
        var manifestPath = await ManifestWriter.WriteAsync(manifest, request.OutputDirectory, cancellationToken).ConfigureAwait(false);

        stopwatch.Stop();

        DeltaExportSummary? deltaSummary = null;

        // The delta summary exists only when Since is set; otherwise the result carries null.
        if (request.Since.HasValue)
        {
            deltaSummary = new DeltaExportSummary(request.Since.Value, highWaterMarks.Summarize(deltaPlan));
        }

        return Result<ExportResult>.Success(new ExportResult(manifestPath, perResource, stopwatch.Elapsed, deltaSummary));
    }
}
