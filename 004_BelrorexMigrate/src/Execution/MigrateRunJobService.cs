/*
 * Runs migration commands as background jobs held in a concurrent in-memory map keyed by run id,
 * so callers can start, poll and cancel them. Start validates the command in a short-lived DI
 * scope, registers the job, trims old finished jobs, then hands execution to the thread pool.
 * ExecuteAsync opens its own async scope that lives until the run ends and records exactly one
 * outcome on the job. Each job guards its state, events and outcome with a lock; after a terminal
 * state, further completions are ignored. Cancelled or failed runs get restart or resume advice
 * depending on whether a checkpoint exists.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Belrorex.Core;

namespace Belrorex.Migrate.Execution;

/// <summary>
/// Owns in-process migration jobs without letting request cancellation control work.
/// </summary>
public sealed class MigrateRunJobService
{
    /// <summary>
    /// Maximum terminal jobs retained before the oldest terminal jobs are evicted.
    /// </summary>
    public const int MaxRetainedRuns = 20;

    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Entries stay here after a run finishes, so Get and Cancel still see finished runs until
    /// EvictBeyondBound removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, MigrateRunJob> _jobs = new();

    /// <summary>
    /// Initializes the service.
    /// </summary>
    public MigrateRunJobService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
    }

    /// <summary>
    /// Gets the retained run count.
    /// </summary>
    public int Count => _jobs.Count;

    /// <summary>
    /// Starts a job after validating the public command and target.
    /// </summary>
    public Result<MigrateRunSnapshot> Start(MigrateRunCommand command)
    {
        // This scope covers only validation and is disposed when Start returns; the background run
        // cannot use it and opens its own.
        using var scope = _scopeFactory.CreateScope();
        var runService = scope.ServiceProvider.GetRequiredService<IMigrateRunService>();
        var validation = runService.Validate(command);
        if (validation.IsFailure)
            return Result<MigrateRunSnapshot>.Failure(validation.Error);

        // A null, empty or whitespace id gets a fresh 32-character hex GUID ("N" format has no
        // hyphens); any other id is kept as given.
        var runId = string.IsNullOrWhiteSpace(command.RunId) ? Guid.NewGuid().ToString("N") : command.RunId;
        var effectiveCommand = command with { RunId = runId };
        var job = new MigrateRunJob(runId, effectiveCommand);
        // TryAdd is atomic, so if two starts race with the same id, only one registers and runs;
        // the other gets MIGRATE_RUN_EXISTS and no work starts.
        if (!_jobs.TryAdd(runId, job))
        {
            return Result<MigrateRunSnapshot>.Failure(Error.Create(
                "MIGRATE_RUN_EXISTS",
                $"A retained migration run already uses id '{runId}'."));
        }

        // Eviction runs after the add, so the count includes the new job, which is Running and
        // therefore never chosen for removal.
        EvictBeyondBound();
        // The task is not awaited, so Start returns at once with a Running snapshot while the
        // migration proceeds on the thread pool.
        _ = Task.Run(() => ExecuteAsync(job));
        return Result<MigrateRunSnapshot>.Success(job.Snapshot());
    }

    /// <summary>
    /// Gets one retained run.
    /// </summary>
    public Result<MigrateRunSnapshot> Get(string runId)
    {
        if (!_jobs.TryGetValue(runId, out var job))
        {
            return Result<MigrateRunSnapshot>.Failure(Error.Create(
                "MIGRATE_RUN_NOT_FOUND",
                $"No retained migration run '{runId}' exists."));
        }

        return Result<MigrateRunSnapshot>.Success(job.Snapshot());
    }

    /// <summary>
    /// Requests cancellation of one retained run.
    /// </summary>
    public Result<MigrateRunSnapshot> Cancel(string runId)
    {
        if (!_jobs.TryGetValue(runId, out var job))
        {
            return Result<MigrateRunSnapshot>.Failure(Error.Create(
                "MIGRATE_RUN_NOT_FOUND",
                $"No retained migration run '{runId}' exists."));
        }

        // Calling this on a finished or already-cancelling run changes nothing, yet still returns
        // a success snapshot.
        job.RequestCancellation();
        return Result<MigrateRunSnapshot>.Success(job.Snapshot());
    }

    private async Task ExecuteAsync(MigrateRunJob job)
    {
        // Owned by this method and disposed in the finally block only after the job has been
        // completed.
        var scope = _scopeFactory.CreateAsyncScope();
        try
        {
            var runService = scope.ServiceProvider.GetRequiredService<IMigrateRunService>();
            try
            {
                var outcome = await runService.ExecuteAsync(job.Command, job.CancellationToken).ConfigureAwait(false);
                // A run that returns normally after a cancel request is still recorded as
                // Cancelled, so the reported state matches the operator's request.
                if (job.CancellationRequested)
                    outcome = CancelledOutcome(runService, job.Command.OutputDirectory);
                job.Complete(outcome);
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation thrown through the job's token; the checkpoint is inspected
                // so the outcome says whether resuming is possible.
                job.Complete(CancelledOutcome(runService, job.Command.OutputDirectory));
            }
            catch (Exception ex)
            {
                // Any other exception becomes a Failed outcome carrying the exception message and
                // the same checkpoint-based recovery advice.
                var recovery = Recovery(runService, job.Command.OutputDirectory);
                job.Complete(new MigrateRunOutcome(
                    MigrateRunState.Failed,
                    5,
                    null,
                    new MigrateRunError(MigrateRunErrorCode.RunFailed, ex.Message, recovery.CheckpointAvailable),
                    recovery));
            }
        }
        finally
        {
            await scope.DisposeAsync();
        }
    }

    private static MigrateRunOutcome CancelledOutcome(IMigrateRunService runService, string outputDirectory)
    {
        var recovery = Recovery(runService, outputDirectory);
        return new MigrateRunOutcome(
            MigrateRunState.Cancelled,
            5,
            null,
            new MigrateRunError(MigrateRunErrorCode.Cancelled, "The migration run was cancelled by the operator.", recovery.CheckpointAvailable),
            recovery);
    }

    /// <summary>
    /// A failed inspection is treated like a missing checkpoint and yields restart; only a
    /// successful inspection reporting an existing checkpoint yields resume.
    /// </summary>
    private static MigrateRunRecovery Recovery(IMigrateRunService runService, string outputDirectory)
    {
        var inspection = runService.InspectCheckpoint(outputDirectory);
        if (!inspection.IsSuccess || !inspection.Value.Exists)
            return new MigrateRunRecovery(false, "restart", "No checkpoint is available. Resolve the failure and start a new run.");

        return new MigrateRunRecovery(true, "resume", "A durable checkpoint is available. Review the run, then resume this output directory.");
    }

    private void EvictBeyondBound()
    {
        if (_jobs.Count <= MaxRetainedRuns)
            return;

        // Removes only terminal jobs, oldest UpdatedAt first, up to the excess. Example: 23 jobs
        // with one terminal removes just that one, leaving 22, because running jobs are never
        // evicted.
        var evictable = _jobs.Values
            .Where(job => job.Snapshot().IsTerminal)
            .OrderBy(job => job.Snapshot().UpdatedAt)
            .Take(_jobs.Count - MaxRetainedRuns)
            .ToArray();
        foreach (var job in evictable)
            _jobs.TryRemove(job.RunId, out _);
    }

    /// <summary>
    /// Holds one run's mutable state; all reads and writes of the state fields go through _gate so
    /// snapshots are consistent.
    /// </summary>
    private sealed class MigrateRunJob
    {
        private readonly object _gate = new();
        private readonly CancellationTokenSource _cancellation = new();
        private readonly List<MigrateRunEvent> _events = new();
        private bool _cancellationRequested;
        private MigrateRunState _state;
        private DateTimeOffset _updatedAt;
        private MigrateRunOutcome? _outcome;

        public MigrateRunJob(string runId, MigrateRunCommand command)
        {
            RunId = runId;
            Command = command;
            StartedAt = DateTimeOffset.UtcNow;
            _updatedAt = StartedAt;
            _state = MigrateRunState.Running;
            // Event sequence numbers start at 1 and grow by one with each added event.
            _events.Add(new MigrateRunEvent(1, MigrateRunEventKind.Started, StartedAt, null));
        }

        public string RunId { get; }
        public MigrateRunCommand Command { get; }
        public DateTimeOffset StartedAt { get; }
        public CancellationToken CancellationToken => _cancellation.Token;
        public bool CancellationRequested { get { lock (_gate) return _cancellationRequested; } }

        public void RequestCancellation()
        {
            lock (_gate)
            {
                // Returns early once cancellation was requested, so state and timestamp are set
                // only by the first request.
                if (IsTerminal(_state) || _cancellationRequested) return;
                _state = MigrateRunState.Cancelling;
                _updatedAt = DateTimeOffset.UtcNow;
                _cancellationRequested = true;
            }
            // Cancel is called outside the lock, so callbacks registered on the token cannot run
            // while _gate is held.
            _cancellation.Cancel();
        }

        public void Complete(MigrateRunOutcome outcome)
        {
            lock (_gate)
            {
                // After any terminal state is recorded, later calls do nothing; the outcome and
                // events cannot be overwritten.
                if (IsTerminal(_state)) return;
                _state = outcome.State;
                _updatedAt = DateTimeOffset.UtcNow;
                _outcome = outcome;
                // Completed and CompletedWithFailures map to a Completed event, Cancelled to
                // Cancelled, and every other state to Failed.
                _events.Add(new MigrateRunEvent(
                    _events.Count + 1,
                    outcome.State is MigrateRunState.Completed or MigrateRunState.CompletedWithFailures ? MigrateRunEventKind.Completed
                    : outcome.State == MigrateRunState.Cancelled ? MigrateRunEventKind.Cancelled
                    : MigrateRunEventKind.Failed,
                    _updatedAt,
                    outcome));
            }
        }

        public MigrateRunSnapshot Snapshot()
        {
            lock (_gate)
            {
                // Events and resources are copied into new arrays, so a returned snapshot does not
                // change when the job later adds events.
                return new MigrateRunSnapshot(
                    RunId,
                    _state,
                    StartedAt,
                    _updatedAt,
                    new MigrateRunCommandSummary(
                        Command.OutputDirectory,
                        Command.Resources.ToArray(),
                        Command.BatchSize,
                        Command.Deidentify,
                        Command.Resume,
                        Command.DryRun,
                        Command.SourceAdapter,
                        Command.Parallelism),
                    _cancellationRequested,
                    _events.ToArray(),
                    _outcome);
            }
        }

        /// <summary>
        /// Cancelling and Running are the only non-terminal states used here; both block eviction
        /// and allow Complete.
        /// </summary>
        private bool IsTerminal(MigrateRunState state)
            => state is MigrateRunState.Completed or MigrateRunState.CompletedWithFailures or MigrateRunState.Failed or MigrateRunState.Cancelled;
    }
}
