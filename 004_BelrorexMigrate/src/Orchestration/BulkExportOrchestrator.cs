/*
 * Runs a bulk export of database views into NDJSON artifacts with a resumable checkpoint, optional
 * de-identification and a reconciliation report. ExportAsync wraps ExportCoreAsync and turns
 * cancellation, checkpoint data defects and I/O failures into validation Results instead of
 * exceptions. ExportCoreAsync validates the request and takes a lease on the output directory. It
 * then uses the resume policy to load or create a checkpoint and restores or creates the
 * de-identification context. Each base transformer is wrapped in de-identifying and reporting
 * decorators, and the pipeline and an ExportRecoverySession go to BulkExporter. On success it
 * writes the reconciliation report, then deletes the checkpoint, and deletes the recovery key only
 * once the checkpoint is gone.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Domain.DeIdentification;
using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Bulk.Writers;
using Belrorex.Migrate.Deidentification;
using Belrorex.Migrate.Reconciliation;
using Belrorex.Migrate.Resume;

namespace Belrorex.Migrate.Orchestration;

public sealed class BulkExportOrchestrator : IBulkExportOrchestrator
{
    private readonly IRowSourceFactory _rowSourceFactory;
    /// <summary>
    /// Used twice: to build the per-run pipeline and to build the view-to-resource-family map
    /// stored in a new checkpoint.
    /// </summary>
    private readonly IReadOnlyList<IExportableTransformer> _baseTransformers;
    private readonly IDeIdentificationService _deidentService;
    private readonly IExportCheckpoint _checkpoint;
    private readonly ILogger<BulkExportOrchestrator>? _logger;
    /// <summary>
    /// May be null at construction; when a run de-identifies and none was injected, ExportCoreAsync
    /// creates a default one with new(null).
    /// </summary>
    private readonly DeidentificationRecoveryProtector? _recoveryProtector;
    private readonly DurableOutputStreamFactory? _outputStreams;
    private readonly DeltaLoadPlanner _deltaPlanner;

    public BulkExportOrchestrator(
        IRowSourceFactory rowSourceFactory,
        IEnumerable<IExportableTransformer> baseTransformers,
        IDeIdentificationService deidentService,
        IExportCheckpoint checkpoint,
        ILogger<BulkExportOrchestrator>? logger = null,
        DeidentificationRecoveryProtector? recoveryProtector = null,
        DurableOutputStreamFactory? outputStreams = null,
        DeltaLoadPlanner? deltaPlanner = null)
    {
        ArgumentNullException.ThrowIfNull(rowSourceFactory);
        ArgumentNullException.ThrowIfNull(baseTransformers);
        ArgumentNullException.ThrowIfNull(deidentService);
        ArgumentNullException.ThrowIfNull(checkpoint);

        _rowSourceFactory = rowSourceFactory;
        // Enumerates the injected sequence once, so both later uses see the same transformers in
        // the same order.
        _baseTransformers = baseTransformers.ToArray();
        _deidentService = deidentService;
        _checkpoint = checkpoint;
        _logger = logger;
        _recoveryProtector = recoveryProtector;
        _outputStreams = outputStreams;
        // Without an injected planner, a default DeltaLoadPlanner is used.
        _deltaPlanner = deltaPlanner ?? new DeltaLoadPlanner();
    }

    public async Task<Core.Result<OrchestratedExportResult>> ExportAsync(
        ExportRequest request,
        OrchestratedExportOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(options);
        // Consumer cancellation is an expected terminal outcome, not a fault: route it into the
        // Result so every caller handles one shape, not the OCE.
        try { return await this.ExportCoreAsync(request, options, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // Cancellation never deletes the checkpoint along this path, so a later run can resume
            // from it.
            return Core.Result<OrchestratedExportResult>.Failure(Core.Error.Validation(
                "Export was canceled. Any existing checkpoint remains the recovery authority.", "cancellation"));
        }
        // Checkpoint data defects and export artifact I/O failures are reported as validation
        // failures; the checkpoint is left in place.
        catch (InvalidDataException defect)
        {
            // The defect's own message is passed through under the "checkpoint" target.
            return Core.Result<OrchestratedExportResult>.Failure(Core.Error.Validation(defect.Message, "checkpoint"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Returns a fixed message; the exception's own message is not included.
            return Core.Result<OrchestratedExportResult>.Failure(Core.Error.Validation(
                "Export artifact or checkpoint I/O failed. Preserve the output directory and any existing checkpoint for recovery; this attempt is not complete.",
                "output"));
        }
    }

    private async Task<Core.Result<OrchestratedExportResult>> ExportCoreAsync(
        ExportRequest request,
        OrchestratedExportOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(options);
        // Checked before the lease or checkpoint touches the directory, since both need this path.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            return Core.Result<OrchestratedExportResult>.Failure(
                Core.Error.Validation("ExportRequest.OutputDirectory is required.", "OutputDirectory"));
        }

        // Runs before the general request check, so this message wins when both apply.
        if (options.Deidentify is not null && request.Parallelism > 1)
        {
            return Core.Result<OrchestratedExportResult>.Failure(Core.Error.Validation(
                "De-identified exports run single-threaded: the shared de-identification context that keeps cross-resource references coherent is not thread-safe. Re-run with Parallelism = 1, or export without de-identification to use concurrent views.",
                nameof(request.Parallelism)));
        }

        if (string.IsNullOrWhiteSpace(request.ConnectionString) ||
            request.Resources is null || request.Resources.Count == 0 ||
            request.BatchSize <= 0 ||
            request.Parallelism <= 0)
        {
            return Core.Result<OrchestratedExportResult>.Failure(
                Core.Error.Validation("Export requires a connection string, resource families, positive batch size and positive parallelism.", "request"));
        }

        // && binds tighter than ||: a null run ID is allowed (one is generated below), but an
        // empty or whitespace one is rejected. Enum.IsDefined also rejects out-of-range values
        // cast to ResumePolicy.
        if (!Enum.IsDefined(options.Resume) || options.ExportRunId is not null && string.IsNullOrWhiteSpace(options.ExportRunId))
        {
            return Core.Result<OrchestratedExportResult>.Failure(Core.Error.Validation(
                "Resume policy and explicit export run ID must be valid.",
                nameof(options)));
        }
        // A protector is only needed when de-identifying; without de-identification
        // recoveryProtector stays null and the calls below on it are skipped.
        var recoveryProtector = options.Deidentify is null
            ? null
            : _recoveryProtector ?? new(null);
        // Runs before the lease is taken, so this requirement is enforced before anything is
        // written to the directory.
        recoveryProtector?.RequireStorageOutsideExport(request.OutputDirectory);
        var leaseAttempt = ExportDirectoryLease.Acquire(request.OutputDirectory);
        if (leaseAttempt.IsFailure) return Core.Result<OrchestratedExportResult>.Failure(leaseAttempt.Error);
        // The using declaration releases the lease at method exit, including on every early return
        // below.
        using var lease = leaseAttempt.Value;
        var hasCheckpoint = _checkpoint.Exists(request.OutputDirectory);
        var decision = ResumePolicyEvaluator.Decide(options.Resume, hasCheckpoint);
        switch (decision)
        {
            case ResumeDecision.RefuseClobber:
                return Core.Result<OrchestratedExportResult>.Failure(Core.Error.Validation(
                    ResumePolicyEvaluator.RefuseClobberMessage(request.OutputDirectory),
                    "resume"));
            case ResumeDecision.Resume:
                break;
            default:
                // Only FreshStart deletes an existing checkpoint here; a Resume decision keeps it
                // for loading below.
                if (hasCheckpoint && options.Resume == ResumePolicy.FreshStart)
                {
                    _checkpoint.Delete(request.OutputDirectory);
                }
                break;
        }

        var startedAt = DateTimeOffset.UtcNow;
        var elapsed = System.Diagnostics.Stopwatch.StartNew();

        // Without an explicit ID, the ID is "belrorex-migrate-" plus the UTC start time, with
        // hyphens in place of colons.
        var exportRunId = options.ExportRunId
            ?? $"belrorex-migrate-{startedAt.ToUniversalTime():yyyy-MM-ddTHH-mm-ssZ}";
        CheckpointState state;
        var resumed = false;
        if (decision == ResumeDecision.Resume)
        {
            try
            {
                // Every exception from loading, including the mismatch checks inside this try, is
                // caught below and reported as a "checkpoint" failure carrying its message.
                state = await _checkpoint.LoadAsync(request.OutputDirectory, cancellationToken).ConfigureAwait(false);

                if (options.ExportRunId is not null && options.ExportRunId != state.ExportRunId)
                {
                    return Core.Result<OrchestratedExportResult>.Failure(
                        Core.Error.Validation("Explicit export run ID differs from the checkpoint. Resume must retain the original identity.", nameof(options.ExportRunId)));
                }

                resumed = true;
                // Adopts the checkpoint's identity and start time so the report describes the
                // whole run, not just this attempt.
                exportRunId = state.ExportRunId;
                startedAt = state.StartedAt;
            }
            catch (Exception ex)
            {
                return Core.Result<OrchestratedExportResult>.Failure(
                    Core.Error.Validation($"Failed to load existing checkpoint: {ex.Message}", "checkpoint"));
            }

            // --since is the run's delta cursor: a checkpoint carries a watermark, so a resume can
            // complete an interrupted delta. The CHECKPOINT is the authority -- a conflicting
            // request is refused rather than silently changing what the run covers.
            var cursorConflict = DescribeCursorMismatch(state.DeltaSince, request.Since);
            // A null result means the cursors agree; any text is returned to the operator
            // unchanged.
            if (cursorConflict is not null)
            {
                return Core.Result<OrchestratedExportResult>.Failure(
                    Core.Error.Validation(cursorConflict, nameof(request.Since)));
            }

        }
        else
        {
            // A fresh run records the requested delta cursor so a later resume can be checked
            // against it.
            state = new CheckpointState
            {
                ExportRunId = exportRunId,
                StartedAt = startedAt,
                LastUpdatedAt = startedAt,
                DeltaSince = request.Since,
                PerView = new Dictionary<string, ViewCheckpoint>(StringComparer.Ordinal),
                ViewToFhirTypes = BuildViewToFhirTypesMap()
            };

            // Saved before any export work starts, so an interruption from here on leaves a
            // checkpoint to resume from.
            await _checkpoint.SaveAsync(request.OutputDirectory, state, cancellationToken).ConfigureAwait(false);
        }
        // A resumed checkpoint must have schema version "2.0" and a recovery section; otherwise
        // the run stops without touching the artifacts.
        if (resumed && !(state.SchemaVersion == "2.0" && state.Recovery is not null))
            return Core.Result<OrchestratedExportResult>.Failure(Core.Error.Validation(
                "Legacy checkpoint lacks durable recovery receipts; preserve the interrupted artifacts for explicit recovery.", "checkpoint"));
        // Its return value, if any, is not used; an InvalidDataException thrown here becomes a
        // "checkpoint" failure in ExportAsync.
        if (resumed) new RecoveryCheckpointValidator().Validate(state, request.DryRun);
        // A resumed run must keep the de-identification mode that produced the checkpoint.
        if (resumed && ((state.Recovery!.Deidentification is null) == (options.Deidentify is not null)))
            return Core.Result<OrchestratedExportResult>.Failure(Core.Error.Validation(
                "Resume must retain the original de-identification mode.", nameof(options.Deidentify)));
        // When resuming, the reporter is seeded with the reconciliation data saved in the
        // checkpoint; a fresh run starts with null.
        var reporter = new ReconciliationReporter(resumed ? state.Recovery?.Reconciliation : null);
        ExportDeidentifier? deidentifier = null;
        DeIdentificationContext? originalDeidentificationContext = null;
        if (options.Deidentify is not null)
        {
            // On resume the original context is unprotected from the checkpoint, bound to
            // ContextBinding(state). On a fresh run the salt defaults to a new GUID in "N" form
            // (32 hex digits).
            originalDeidentificationContext = resumed
                ? recoveryProtector!.Unprotect(state.Recovery!.Deidentification!,
                    ExportRecoverySession.ContextBinding(state))
                : new DeIdentificationContext
                {
                    Salt = options.Deidentify.Salt ?? Guid.NewGuid().ToString("N"),
                    DateShift = options.Deidentify.DateShift
                };
            // Reads as (salt given and different) or (date shift different): leaving the salt out
            // on resume accepts the stored one, but the date shift must always match. On a fresh
            // run both values come from the options, so this test can only fail on resume.
            if (options.Deidentify.Salt is not null && options.Deidentify.Salt != originalDeidentificationContext.Salt ||
                options.Deidentify.DateShift != originalDeidentificationContext.DateShift)
            {
                return Core.Result<OrchestratedExportResult>.Failure(Core.Error.Validation(
                    "Resume de-identification options differ from the original run.", nameof(options.Deidentify)));
            }
            deidentifier = new ExportDeidentifier(_deidentService, originalDeidentificationContext);
        }

        // De-identification wraps the base transformer and reporting wraps that, so the reporter
        // sees the output after de-identification.
        IExportableTransformer[] pipeline = [.. _baseTransformers.Select(t =>
        {
            IExportableTransformer current = t;
            if (deidentifier is not null)
            {
                current = new DeidentifyingExportableTransformer(current, deidentifier);
            }

            current = new ReportingExportableTransformer(current, reporter);
            return current;
        })];

        // The session holds the checkpoint state, reporter, context and protector BulkExporter
        // needs for recovery; it is disposed in the finally block.
        var session = new ExportRecoverySession(_checkpoint, request, state, reporter,
            resumed, originalDeidentificationContext, recoveryProtector, _outputStreams);
        try
        {
            var bulkExporter = new BulkExporter(_rowSourceFactory, pipeline, recovery: session, deltaPlanner: _deltaPlanner);
            Core.Result<ExportResult> exportResult = await bulkExporter.ExportAsync(request, cancellationToken).ConfigureAwait(false);

            // A failed export returns without deleting the checkpoint, leaving it to resume from.
            if (exportResult.IsFailure)
            {
                return Core.Result<OrchestratedExportResult>.Failure(exportResult.Error);
            }

            elapsed.Stop();

            var artifactIndex = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each exported family maps to its artifact file name, e.g. "Patient" becomes
            // "Patient.ndjson".
            foreach (var (resourceFamily, _) in exportResult.Value.PerResource)
            {
                artifactIndex[resourceFamily] = $"{resourceFamily}.ndjson";
            }

            // The checkpoint path is recorded relative to the output directory.
            var checkpointSummary = new CheckpointSummary(
                Completed: true,
                Resumed: resumed,
                LastCheckpointPath: ".checkpoint.json");

            // The de-identification snapshot comes from the context actually used, so a resumed
            // run reports the original salt and date shift.
            var report = reporter.Build(
                exportRunId,
                startedAt,
                elapsed.Elapsed,
                BuildSourceDescriptor(request),
                options.Deidentify is not null,
                originalDeidentificationContext is null ? null
                    : new DeidentificationOptions(originalDeidentificationContext.Salt, originalDeidentificationContext.DateShift).ToSnapshot(),
                checkpointSummary,
                artifactIndex,
                exportResult.Value.Delta);

            // The reconciliation report is the run's authority for completeness: write it BEFORE
            // retiring the checkpoint, so a failed report write leaves the checkpoint in place.
            var reportPath = await ReconciliationWriter.WriteAsync(report, request.OutputDirectory, cancellationToken).ConfigureAwait(false);

            // A completed export deletes the checkpoint as its last step. Cleanup failure is
            // non-fatal: the run already succeeded, a stale checkpoint only blocks the next run.
            try
            {
                // Runs only after the report has been written; see the comment above.
                _checkpoint.Delete(request.OutputDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.LogWarning("Completed export retained its checkpoint; cleanup or explicit resume is required.");
            }

            // The checkpoint is checked again rather than assuming Delete succeeded; the recovery
            // key is deleted only if the checkpoint is gone, since a retained checkpoint may still
            // need it.
            var retainedReceipt = _checkpoint.Exists(request.OutputDirectory);
            if (!retainedReceipt)
            {
                try
                {
                    session.DeleteRecoveryKey();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger?.LogWarning("Completed export retained an unused local recovery key; private-key cleanup is required.");
                }
            }

            // The checkpoint path is returned only when the file was retained, telling the caller
            // cleanup or resume is still needed.
            return Core.Result<OrchestratedExportResult>.Success(new OrchestratedExportResult(
                exportResult.Value,
                report,
                reportPath,
                retainedReceipt ? Path.Combine(request.OutputDirectory, ".checkpoint.json") : null));
        }
        finally
        {
            // Runs on success, on failure Results and on exceptions alike.
            await session.DisposeAsync().ConfigureAwait(false);
        }

    }

    /// <summary>
    /// Compares the checkpointed and requested delta watermarks. Null means they
    /// agree (resume with the checkpoint's); otherwise returns the operator-facing
    /// mismatch message. The checkpoint wins -- a run never silently changes the
    /// population it covers across a resume.
    /// </summary>
    private static string? DescribeCursorMismatch(DateTimeOffset? checkpointed, DateTimeOffset? requested)
    {
        // Both absent means a full export on both sides, so there is no conflict.
        if (checkpointed is null && requested is null) return null;
        // Compares UTC instants, so the same moment written with different offsets matches:
        // 10:00+02:00 equals 08:00Z.
        if (checkpointed is not null && requested is not null
            && checkpointed.Value.UtcDateTime == requested.Value.UtcDateTime) return null;

        // Each side is described either as its UTC cursor in round-trip "o" format or as a full
        // export.
        var fromWhere = checkpointed is not null
            ? $"--since {checkpointed.Value.UtcDateTime:o}"
            : "a full export (no --since)";
        var thisRun = requested is not null
            ? $"--since {requested.Value.UtcDateTime:o}"
            : "a full export (no --since)";
        return $"The checkpoint in this output directory was written by {fromWhere}; "
            + $"this run requests {thisRun}. Resume with the same cursor, or start fresh (delete the checkpoint) to change it.";
    }

    /// <summary>
    /// Maps each transformer's source view to its requested resource families; if two transformers
    /// share a view, the later one wins.
    /// </summary>
    private Dictionary<string, IReadOnlyList<string>> BuildViewToFhirTypesMap()
    {
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var transformer in _baseTransformers)
        {
            map[transformer.SourceView] = transformer.RequestedResourceFamilies.ToArray();
        }

        return map;
    }

    private static SourceDescriptor BuildSourceDescriptor(ExportRequest request)
    {
        // Connections detected as neither Postgres nor SQL Server are labelled "unknown".
        var kind = RowSourceFactory.DetectKind(request.ConnectionString);
        var path = SanitizeConnectionString(request.ConnectionString);
        return new SourceDescriptor(kind == ConnectionKind.Postgres ? "postgres" : kind == ConnectionKind.SqlServer ? "sqlserver" : "unknown", path);
    }

    /// <summary>
    /// Keeps only location keys for the report, so credentials and other settings never appear in
    /// it.
    /// </summary>
    private static string SanitizeConnectionString(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return string.Empty;
        }

        // An allowlist: any key not listed here, such as a password or user ID, is dropped.
        string[] allowedKeys = ["host", "server", "data source", "database", "initial catalog", "port"];
        // Empty segments from doubled or trailing semicolons are removed, and each segment is
        // trimmed.
        var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var kept = new List<string>();
        foreach (var segment in parts)
        {
            // A segment without '=' has no key and is skipped.
            var keyEnd = segment.IndexOf('=');
            if (keyEnd < 0)
            {
                continue;
            }

            // Key comparison ignores case, but the kept segment keeps its original text, e.g.
            // "Host=db;Password=x;Database=app" becomes "Host=db;Database=app".
            var key = segment[..keyEnd].Trim().ToLowerInvariant();
            if (allowedKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)))
            {
                kept.Add(segment);
            }
        }

        return string.Join(";", kept);
    }

}
