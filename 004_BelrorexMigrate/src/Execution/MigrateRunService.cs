/*
 * Turns a migrate command into a bulk export run and maps how it ends to a run state and a numeric
 * exit code. ExecuteAsync validates the command with Validate, checks that the output directory
 * can be written, parses the date shift, then builds an ExportRequest and
 * OrchestratedExportOptions and hands both to the orchestrator. A successful export is flattened
 * by Normalize into a MigrateRunResult. Failures, whether returned as errors or thrown, go through
 * MapFailure and Failed, which add restart-or-resume advice taken from the checkpoint store.
 * TestConnectionAsync reuses ExecuteAsync as a one-resource dry run inside a temporary directory.
 */
using Belrorex.Core;
using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Deidentification;
using Belrorex.Migrate.Orchestration;
using Belrorex.Migrate.Resume;

namespace Belrorex.Migrate.Execution;

public sealed class MigrateRunService : IMigrateRunService
{
    /// <summary>
    /// The orchestrator does the export work; the checkpoint store is only asked whether checkpoint
    /// state exists for a directory, both by InspectCheckpoint and on every failure path.
    /// </summary>
    private readonly IBulkExportOrchestrator _orchestrator;
    private readonly IExportCheckpoint _checkpoint;

    public MigrateRunService(
        IBulkExportOrchestrator orchestrator,
        IExportCheckpoint checkpoint)
    {
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _checkpoint = checkpoint ?? throw new ArgumentNullException(nameof(checkpoint));
    }

    /// <summary>
    /// Checks run in a fixed order and only the first problem is reported. For example, a command
    /// with a blank OutputDirectory and an empty Resources list fails with the output-directory
    /// message. On success the same command instance is returned.
    /// </summary>
    public Result<MigrateRunCommand> Validate(MigrateRunCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (string.IsNullOrWhiteSpace(command.Source))
        {
            return Invalid("A source connection string is required.");
        }

        if (string.IsNullOrWhiteSpace(command.OutputDirectory))
        {
            return Invalid("An output directory is required.");
        }

        if (command.Resources is null || command.Resources.Count == 0)
        {
            return Invalid("Select at least one resource to export.");
        }

        // Rejects lists such as ["Patient", " "], which pass the non-empty check above.
        if (command.Resources.Any(string.IsNullOrWhiteSpace))
        {
            return Invalid("Resource names cannot be blank.");
        }

        if (command.BatchSize <= 0)
        {
            return Invalid("Batch size must be a positive integer.");
        }

        if (command.Parallelism <= 0)
        {
            return Invalid("Parallelism must be a positive integer.");
        }

        // With de-identification on, only parallelism 1 is accepted.
        if (command.Parallelism > 1 && command.Deidentify)
        {
            return Invalid(
                "De-identified exports run single-threaded: the shared "
                + "de-identification context that keeps cross-resource "
                + "references coherent is not thread-safe. Use "
                + "parallelism 1 with de-identification.");
        }

        // The date shift is parsed here only when de-identification is on; otherwise any shift
        // text is accepted.
        if (command.Deidentify
            && !TryParseDateShift(
                command.DeidentificationDateShift,
                out _,
                out var dateShiftError))
        {
            return Invalid(dateShiftError!);
        }

        return Result<MigrateRunCommand>.Success(command);
    }

    public IReadOnlyList<MigrateViewDescriptor> ListViews()
    {
        return
        [
            new MigrateViewDescriptor("Patient", "Patient", false, null),
            new MigrateViewDescriptor("Encounter", "Encounter", false, null),
            new MigrateViewDescriptor("Observation", "Observation", false, null),
            new MigrateViewDescriptor("Condition", "Condition", false, null),
            new MigrateViewDescriptor("MedicationRequest", "MedicationRequest", false, null),
            new MigrateViewDescriptor(
                "Procedure",
                "Procedure",
                true,
                "Polymorphic — emits Procedure, Immunization, " +
                "MedicationAdministration, or ServiceRequest based on " +
                "the CPT range classifier."),
        ];
    }

    /// <summary>
    /// Reports whether resumable checkpoint state exists for
    /// <paramref name="outputDirectory"/>. This is operational state, not
    /// source data, so inspection does not connect to the source.
    /// </summary>
    public Result<MigrateCheckpointInspection> InspectCheckpoint(string outputDirectory)
    {
        // A blank directory is rejected before the checkpoint store is touched.
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            return Result<MigrateCheckpointInspection>.Failure(
                Error.Create("InvalidCommand", "An output directory is required to inspect recovery state."));
        }

        // An exception from Exists becomes an OutputUnavailable failure instead of escaping to the
        // caller.
        try
        {
            return Result<MigrateCheckpointInspection>.Success(
                new MigrateCheckpointInspection(_checkpoint.Exists(outputDirectory), outputDirectory));
        }
        catch (Exception exception)
        {
            return Result<MigrateCheckpointInspection>.Failure(
                Error.Create(
                    "OutputUnavailable",
                    $"Checkpoint state could not be inspected: {exception.Message}"));
        }
    }

    /// <summary>
    /// Probes the source with a dry-run Patient export into a temporary
    /// directory: enough to exercise the connection string, authentication,
    /// and network path without exporting anything. The temporary directory
    /// is removed afterwards.
    /// </summary>
    public async Task<MigrateConnectionTestResult> TestConnectionAsync(
        string source,
        CancellationToken cancellationToken)
    {
        // When the driver cannot be detected, the method returns before any directory is created
        // or any export is run.
        var kind = DetectKind(source);
        if (kind == "unknown")
        {
            return new MigrateConnectionTestResult(
                kind,
                false,
                "Unable to detect driver. Use Host= for PostgreSQL or Server=/Data Source= for SQL Server.");
        }

        // A new Guid in the name keeps concurrent probes from sharing a directory.
        var probeDirectory = Path.Combine(
            Path.GetTempPath(),
            $"belrorex-migrate-probe-{Guid.NewGuid():N}");

        try
        {
            // Goes through ExecuteAsync, so validation, the writability probe and exit-code
            // mapping all apply. Resume false means the orchestrator gets RequireFreshOutput,
            // which the new empty directory satisfies.
            var outcome = await ExecuteAsync(
                    new MigrateRunCommand(
                        source,
                        probeDirectory,
                        ["Patient"],
                        Since: null, Deidentify: false, DeidentificationSalt: null, DeidentificationDateShift: null, Resume: false, SourceAdapter: string.Empty,
                        DryRun: true,
                        BatchSize: 1000,
                        RunId: $"connection-probe-{Guid.NewGuid():N}"),
                    cancellationToken)
                .ConfigureAwait(false);
            // CompletedWithFailures still counts as connected, because the orchestrator returned a
            // result even though some rows failed.
            var connected = outcome.State is MigrateRunState.Completed
                or MigrateRunState.CompletedWithFailures;
            return new MigrateConnectionTestResult(
                kind,
                connected,
                connected ? null : outcome.Error?.Message ?? "The source probe failed.");
        }
        finally
        {
            // Delete throws if the directory was never created, for example after a validation
            // failure; that exception is swallowed here.
            try
            {
                Directory.Delete(probeDirectory, recursive: true);
            }
            catch
            {
                /* probe directory is disposable; cleanup is best effort */
            }
        }
    }

    /// <summary>
    /// Exit codes: 0 completed, 4 completed with row failures, 1 invalid command, 2 connection
    /// failure, 3 output directory unusable, 5 cancelled or unexpected exception.
    /// </summary>
    public async Task<MigrateRunOutcome> ExecuteAsync(
        MigrateRunCommand command,
        CancellationToken cancellationToken)
    {
        // Validation is repeated here so callers that skip Validate still get the same checks.
        var validation = Validate(command);
        if (validation.IsFailure)
        {
            return Failed(
                MigrateRunErrorCode.InvalidCommand,
                validation.Error.Message,
                1,
                command);
        }

        // A null return means the directory exists and accepted a test write.
        var outputProblem = EnsureOutputDirectoryWritable(command.OutputDirectory);
        if (outputProblem is not null)
        {
            return Failed(
                MigrateRunErrorCode.OutputUnavailable,
                outputProblem,
                3,
                command);
        }

        // The return value is ignored because Validate has already rejected a bad shift when
        // de-identification is on. When it is off the shift is never used, and unparseable text
        // leaves dateShift at TimeSpan.Zero.
        _ = TryParseDateShift(
            command.DeidentificationDateShift,
            out var dateShift,
            out _);
        var request = new ExportRequest(
            command.Source,
            command.OutputDirectory,
            command.Resources,
            command.BatchSize,
            command.Since,
            command.DryRun,
            command.SourceAdapter,
            command.Parallelism);
        // Without de-identification the options carry null, so the orchestrator receives no salt
        // or date shift.
        var options = new OrchestratedExportOptions(
            command.Deidentify
                ? new DeidentificationOptions(command.DeidentificationSalt, dateShift)
                : null,
            command.Resume
                ? ResumePolicy.ResumeFromCheckpoint
                : ResumePolicy.RequireFreshOutput,
            // A resumed run keeps the export id of its checkpoint (each job start gets a fresh run
            // id, which would never match it); a blank id lets the orchestrator name the run.
            command.Resume || string.IsNullOrWhiteSpace(command.RunId) ? null : command.RunId);

        // The orchestrator reports ordinary failures through a Result; thrown exceptions are
        // handled by the catch blocks below.
        try
        {
            var exported = await _orchestrator.ExportAsync(
                    request,
                    options,
                    cancellationToken)
                .ConfigureAwait(false);
            if (exported.IsFailure)
            {
                return MapFailure(exported.Error, command);
            }

            var result = Normalize(exported.Value);
            // FailureCount is the per-resource failure total computed in Normalize; any count
            // above zero gives exit code 4.
            var state = result.FailureCount > 0
                ? MigrateRunState.CompletedWithFailures
                : MigrateRunState.Completed;
            return new MigrateRunOutcome(
                state,
                state is MigrateRunState.CompletedWithFailures ? 4 : 0,
                result, null, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets state Cancelled with exit code 5, and the message points to
            // resuming. Whether a checkpoint actually exists is reported in the recovery data that
            // Failed attaches.
            return Failed(
                MigrateRunErrorCode.Cancelled,
                "The migration run was cancelled. Resume from its checkpoint when ready.",
                5,
                command,
                MigrateRunState.Cancelled);
        }
        catch (Exception exception)
        {
            return Failed(
                MigrateRunErrorCode.RunFailed,
                $"The migration run failed: {exception.Message}",
                5,
                command);
        }
    }

    private Result<MigrateRunCommand> Invalid(string message)
    {
        return Result<MigrateRunCommand>.Failure(
            Error.Create("InvalidCommand", message));
    }

    /// <summary>
    /// Accepts an optionally signed whole number of days followed by D or d, with whitespace
    /// trimmed. Examples: "+30d" gives 30 days, " -7D " gives -7 days, "30" fails because the last
    /// character is not D, and "d" fails the length check. Blank input succeeds with a zero shift.
    /// </summary>
    private bool TryParseDateShift(
        string? value,
        out TimeSpan dateShift,
        out string? error)
    {
        dateShift = TimeSpan.Zero;
        error = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var normalized = value.Trim();
        // The length check makes sure at least one character comes before the suffix. "+d" passes
        // it, but then fails int.TryParse on "+".
        if (normalized.Length < 2 ||
            normalized[^1] is not ('D' or 'd') ||
            !int.TryParse(
                normalized[..^1],
                System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture,
                out var days))
        {
            error = "De-identification date shift must use +Nd or -Nd (for example, +30d).";
            return false;
        }

        dateShift = TimeSpan.FromDays(days);
        return true;
    }

    /// <summary>
    /// Returns null on success and an error message otherwise. CreateDirectory runs first, so a
    /// missing directory is created as a side effect, and it stays even if the test write then
    /// fails.
    /// </summary>
    private string? EnsureOutputDirectoryWritable(string outputDirectory)
    {
        try
        {
            Directory.CreateDirectory(outputDirectory);
            // The random, dot-prefixed file name keeps the probe from overwriting an existing file
            // in the directory.
            var probe = Path.Combine(
                outputDirectory,
                $".belrorex-migrate-probe-{Guid.NewGuid():N}");
            try
            {
                // Any exception from the write propagates to the outer catch and becomes the
                // returned message. The finally block still tries to delete the file.
                File.WriteAllText(probe, "probe");
            }
            finally
            {
                try
                {
                    File.Delete(probe);
                }
                catch
                {
                    /* the probe is disposable; cleanup is best effort */
                }
            }

            return null;
        }
        catch (Exception exception)
        {
            return $"The output directory is unavailable or not writable: {exception.Message}";
        }
    }

    /// <summary>
    /// Classifies an orchestrator error in priority order: a Details value of "Since" first, then
    /// connection keywords, then cancellation words, then the remaining Details rule. The order
    /// matters. A message containing both "server" and "cancelled" is reported as a connection
    /// failure with exit code 2.
    /// </summary>
    private MigrateRunOutcome MapFailure(Error error, MigrateRunCommand command)
    {
        var message = error.Message ?? "The migration engine returned an unknown error.";
        if (string.Equals(error.Details, "Since", StringComparison.Ordinal))
        {
            return Failed(MigrateRunErrorCode.InvalidCommand, message, 1, command);
        }

        // The message is lowercased once so the ordinal keyword checks below ignore case.
        var normalized = message.ToLowerInvariant();
        if (LooksLikeConnectionFailure(normalized))
        {
            return Failed(MigrateRunErrorCode.ConnectionFailed, message, 2, command);
        }

        if (normalized.Contains("canceled", StringComparison.Ordinal) ||
            normalized.Contains("cancelled", StringComparison.Ordinal))
        {
            return Failed(
                MigrateRunErrorCode.Cancelled,
                message,
                5,
                command,
                MigrateRunState.Cancelled);
        }

        // Only a Details value of "exception" maps to RunFailed with exit code 5. Any other
        // unmatched error is treated as an invalid command with exit code 1.
        var exitCode = string.Equals(error.Details, "exception", StringComparison.Ordinal) ? 5 : 1;
        return Failed(
            exitCode == 1 ? MigrateRunErrorCode.InvalidCommand : MigrateRunErrorCode.RunFailed,
            message,
            exitCode,
            command);
    }

    /// <summary>
    /// Every failure outcome carries a null result, an error with the checkpoint flag, and recovery
    /// advice. Unless the caller passes another state, the state is Failed.
    /// </summary>
    private MigrateRunOutcome Failed(
        MigrateRunErrorCode code,
        string message,
        int exitCode,
        MigrateRunCommand command,
        MigrateRunState state = MigrateRunState.Failed)
    {
        // Recovery is computed once, so the error's CheckpointAvailable flag and the recovery
        // advice always agree.
        var recovery = Recovery(command.OutputDirectory);
        var error = new MigrateRunError(
            code,
            message,
            recovery.CheckpointAvailable);
        return new MigrateRunOutcome(
            state,
            exitCode,
            null,
            error,
            recovery);
    }

    private MigrateRunRecovery Recovery(string outputDirectory)
    {
        // If Exists throws, the flag stays false and the advice falls back to restart.
        var checkpointAvailable = false;
        try
        {
            checkpointAvailable = _checkpoint.Exists(outputDirectory);
        }
        catch
        {
            /* An inspection failure must not turn a handled error into a crash. */
        }

        if (!checkpointAvailable)
        {
            return new MigrateRunRecovery(
                false,
                "restart",
                "No checkpoint is available. Resolve the failure and start a new run.");
        }

        return new MigrateRunRecovery(
            true,
            "resume",
            "A durable checkpoint is available. Review the failure, then resume this output directory.");
    }

    /// <summary>
    /// Expects text that MapFailure has already lowercased. Matching is by plain substring, so
    /// "timeout" also matches "timeouts" and "host" matches "localhost".
    /// </summary>
    private bool LooksLikeConnectionFailure(string message)
    {
        return message.Contains("connection", StringComparison.Ordinal) ||
            message.Contains("network", StringComparison.Ordinal) ||
            message.Contains("host", StringComparison.Ordinal) ||
            message.Contains("server", StringComparison.Ordinal) ||
            message.Contains("authentication", StringComparison.Ordinal) ||
            message.Contains("login", StringComparison.Ordinal) ||
            message.Contains("password", StringComparison.Ordinal) ||
            message.Contains("could not connect", StringComparison.Ordinal) ||
            message.Contains("no pg_hba.conf entry", StringComparison.Ordinal) ||
            message.Contains("timeout", StringComparison.Ordinal);
    }

    // The seam is RowSourceFactory.DetectKind, not a substring sniff
    // written fresh here.
    private string DetectKind(string source)
    {
        // Blank input is answered here and never reaches RowSourceFactory.
        if (string.IsNullOrWhiteSpace(source))
        {
            return "unknown";
        }

        // Any ConnectionKind other than the two listed maps to "unknown", which makes
        // TestConnectionAsync stop early.
        return RowSourceFactory.DetectKind(source) switch
        {
            ConnectionKind.Postgres => "postgres",
            ConnectionKind.SqlServer => "sqlserver",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Copies orchestrator results into the run-level types. Both per-resource dictionaries use
    /// ordinal keys, so resource names are case-sensitive. Elapsed times become seconds as doubles.
    /// </summary>
    private MigrateRunResult Normalize(OrchestratedExportResult value)
    {
        var perResource = value.ExportResult.PerResource.ToDictionary(
            pair => pair.Key,
            pair => new MigrateResourceSummary(
                pair.Value.RowsRead,
                pair.Value.ResourcesEmitted,
                pair.Value.Failures,
                pair.Value.NdjsonPath),
            StringComparer.Ordinal);

        var report = value.ReconciliationReport;
        var reportPerResource = report.PerResource.ToDictionary(
            pair => pair.Key,
            pair => new MigrateResourceSummary(
                pair.Value.RowsRead,
                pair.Value.ResourcesEmitted,
                pair.Value.Failures,
                pair.Value.NdjsonPath),
            StringComparer.Ordinal);
        var reconciliation = new MigrateReconciliationResult(
            report.SchemaVersion,
            report.ExportRunId,
            report.TransactionTime,
            report.Elapsed.TotalSeconds,
            new MigrateSourceSummary(
                report.Source.Kind,
                report.Source.ConnectionFingerprint),
            reportPerResource,
            report.Failures.Select(
                failure => new MigrateReconciliationFailure(
                    failure.Resource,
                    failure.RowKey,
                    failure.ErrorCode,
                    failure.ErrorMessage,
                    failure.ViewName,
                    failure.Timestamp)).ToArray(),
            report.Deidentified,
            report.DeidentificationOptions is null
                ? null
                : new MigrateDeidentificationSummary(
                    report.DeidentificationOptions.SaltFingerprint,
                    report.DeidentificationOptions.DateShiftDays),
            new MigrateCheckpointSummary(
                report.Checkpoint.Completed,
                report.Checkpoint.Resumed,
                report.Checkpoint.LastCheckpointPath));

        // FailureCount sums the export result's per-resource failures, not the reconciliation
        // report's. For example, Patient 0 plus Procedure 3 gives 3, which ExecuteAsync turns into
        // CompletedWithFailures.
        return new MigrateRunResult(
            value.ExportResult.ManifestPath,
            value.ExportResult.Elapsed.TotalSeconds,
            perResource,
            perResource.Values.Sum(summary => summary.Failures),
            reconciliation);
    }
}
