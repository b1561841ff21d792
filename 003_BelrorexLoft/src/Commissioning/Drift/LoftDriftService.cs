/*
 * Runs drift checks for a commission and stores each attempt as the commission's last-run record.
 * When a change projector is present, swept results are also passed to it through a pending queue.
 * RunAsync takes a commission check lease, plus a run lease when the state store offers one, then
 * calls RunCoreAsync. RunCoreAsync re-reads the commission, validates and replays the queue, asks
 * the scheduler whether to run, reserves the check with a conditional save, probes the endpoint,
 * evaluates drift and saves the result. Because the queue lives only inside the stored last-run
 * record, each record written carries it forward.
 */
using Belrorex.Core;
using Belrorex.Loft.Provenance;

namespace Belrorex.Loft.Commissioning.Drift;

public sealed class LoftDriftService : ILoftDriftService
{
    private readonly ILoftCommissionStore _commissions;
    private readonly ICommissionCheckScheduler _scheduler;
    private readonly IEndpointMetadataProbe _probe;
    private readonly IMetadataDriftEvaluator _evaluator;
    private readonly IMetadataDriftStateStore _state;
    /// <summary>
    /// Optional; when set, runs require a state store that also provides a run lease.
    /// </summary>
    private readonly IDriftRunChangeProjector? _changeProjector;
    private readonly ChangeProvenanceRules _changeRules;

    public LoftDriftService(
        ILoftCommissionStore commissions,
        ICommissionCheckScheduler scheduler,
        IEndpointMetadataProbe probe,
        IMetadataDriftEvaluator evaluator,
        IMetadataDriftStateStore state,
        IDriftRunChangeProjector? changeProjector = null,
        ChangeProvenanceRules? changeRules = null)
    {
        _commissions = commissions;
        _scheduler = scheduler;
        _probe = probe;
        _evaluator = evaluator;
        _state = state;
        _changeProjector = changeProjector;
        // Without supplied rules, the budget and batch size come from a default-constructed rules
        // object.
        _changeRules = changeRules ?? new();
    }

    public async Task<Result<MetadataDriftRunRecord>> RunAsync(
        string commissionId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The check lease is held for the whole run and released by the using block below,
        // including on early failure returns.
        var held = _commissions.AcquireCheckLease(commissionId);
        if (held.IsFailure)
            return Result<MetadataDriftRunRecord>.Failure(held.Error!);
        using (held.Value)
        {
            var observed = _commissions.Get(commissionId);
            if (observed.IsFailure)
                return Result<MetadataDriftRunRecord>.Failure(observed.Error!);
            IDisposable? runLease = null;
            // Without a run lease, runs still proceed under the check lease alone, but only when
            // no projector is configured, since projection rewrites the shared queue.
            if (_state is IMetadataDriftRunLeaseStore runStore)
            {
                var acquired = runStore.AcquireRunLease(commissionId);
                if (acquired.IsFailure)
                    return Result<MetadataDriftRunRecord>.Failure(acquired.Error!);
                runLease = acquired.Value;
            }
            else if (_changeProjector is not null)
            {
                return Result<MetadataDriftRunRecord>.Failure(Error.Create(
                    "LOFT_DRIFT_LEASE_UNSUPPORTED",
                    "Change projection requires a drift state store with a shared run lease."));
            }
            // A null runLease is allowed by using and simply disposes nothing.
            using (runLease)
                return await RunCoreAsync(observed.Value, nowUtc, cancellationToken);
        }
    }

    private async Task<Result<MetadataDriftRunRecord>> RunCoreAsync(
        LoftCommission commission,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Re-reading under both leases means scheduling and the conditional save below use the
        // latest stored commission, not the copy read before the run lease.
        var current = _commissions.Get(commission.CommissionId);
        if (current.IsFailure)
            return Result<MetadataDriftRunRecord>.Failure(current.Error!);
        commission = current.Value;
        var lastRun = _state.GetLastRun(commission.CommissionId);
        if (lastRun.IsFailure)
            return Result<MetadataDriftRunRecord>.Failure(lastRun.Error!);
        // A stored record must belong to this commission and carry a non-null queue; otherwise the
        // run fails before any probe.
        if (lastRun.Value is not null && (lastRun.Value.CommissionId != commission.CommissionId ||
            lastRun.Value.PendingChangeProjections is null))
            return Result<MetadataDriftRunRecord>.Failure(Error.Create(
                "LOFT_CHANGE_PROJECTION_INVALID",
                "The stored run identity or pending projection queue is invalid; no endpoint check was started."));
        var pending = lastRun.Value?.PendingChangeProjections ?? Array.Empty<MetadataDriftSweep>();
        if (pending.Any(s => s is null || s.Observation is not null || s.CommissionId != commission.CommissionId))
            return Result<MetadataDriftRunRecord>.Failure(Error.Create(
                "LOFT_CHANGE_PROJECTION_INVALID",
                "Pending projection records require inspection; no endpoint check was started."));
        // Older queued sweeps are replayed before scheduling, so they drain ahead of any new
        // sweep; a failed save of the replay result ends the run.
        if (_changeProjector is not null && pending.Count > 0)
        {
            var replayed = await ReplayPendingAsync(lastRun.Value!, cancellationToken);
            if (replayed.IsFailure)
                return replayed;
            pending = replayed.Value.PendingChangeProjections;
        }

        // A Wait decision is recorded as Waiting and any other non-run decision as Blocked, both
        // keeping the queue unchanged.
        var decision = _scheduler.Decide(commission, nowUtc);
        if (decision.Action != LoftScheduleAction.Run)
            return Record(new MetadataDriftRunRecord
            {
                CommissionId = commission.CommissionId,
                Outcome = decision.Action == LoftScheduleAction.Wait
                    ? MetadataDriftRunOutcome.Waiting
                    : MetadataDriftRunOutcome.Blocked,
                AttemptedAtUtc = nowUtc,
                ScheduleCode = decision.Code,
                ScheduleDetail = decision.Detail,
                NextEligibleAtUtc = decision.NextEligibleAtUtc,
                PendingChangeProjections = pending
            });
        // Example: with a budget of 3 and 3 pending sweeps the run is blocked; a negative budget
        // clamps to 0, so it blocks even an empty queue. A batch below 1 is refused because replay
        // could never drain anything.
        if (_changeProjector is not null && (pending.Count >= Math.Max(0, _changeRules.ProjectionPendingBudget) ||
            _changeRules.ProjectionReplayBatch < 1))
            return Record(new MetadataDriftRunRecord
            {
                CommissionId = commission.CommissionId,
                Outcome = MetadataDriftRunOutcome.Blocked,
                AttemptedAtUtc = nowUtc,
                ScheduleCode = "LOFT_CHANGE_PROJECTION_CAPACITY",
                ScheduleDetail = "Pending change projection capacity is unavailable; existing evidence was retained and no endpoint check was started.",
                PendingChangeProjections = pending
            });

        cancellationToken.ThrowIfCancellationRequested();
        var started = _scheduler.RecordCheckStarted(commission, nowUtc);
        // The conditional save against the commission re-read above reserves the check; if it
        // fails, the probe is never started.
        var reserved = _commissions.SaveIfUnchanged(started, commission);
        if (reserved.IsFailure)
            return Result<MetadataDriftRunRecord>.Failure(reserved.Error!);
        var observation = await _probe.ObserveAsync(started, nowUtc, cancellationToken);
        // The observation is dropped so stored sweeps pass the queue check on later runs.
        var sweep = _evaluator.Evaluate(started, observation, nowUtc) with { Observation = null };
        var evidence = new MetadataDriftRunRecord
        {
            CommissionId = commission.CommissionId,
            Outcome = MetadataDriftRunOutcome.Swept,
            AttemptedAtUtc = nowUtc,
            ScheduleDetail = decision.Detail,
            Sweep = sweep,
            PendingChangeProjections = _changeProjector is null
                ? pending
                : pending.Append(sweep).ToArray()
        };
        var saved = Record(evidence);
        // The new sweep is projected at once only if nothing was queued ahead of it; otherwise it
        // waits for a later replay, which keeps projection in queue order.
        if (saved.IsSuccess && _changeProjector is not null && pending.Count == 0)
            return await ReplayPendingAsync(saved.Value!, cancellationToken);
        return saved;
    }

    /// <summary>
    /// Projects up to a batch of queued sweeps in order and stops at the first exception. Example:
    /// batch 2, queue [a,b,c], a succeeds and b throws, giving projectedCount 1 and a saved queue
    /// of [b,c]. When cancellation is requested, the filter is false and the exception propagates.
    /// </summary>
    private async Task<Result<MetadataDriftRunRecord>> ReplayPendingAsync(
        MetadataDriftRunRecord record,
        CancellationToken ct)
    {
        var remaining = record.PendingChangeProjections!;
        int projectedCount = 0;
        foreach (var sweep in remaining.Take(Math.Max(0, _changeRules.ProjectionReplayBatch)))
        {
            try
            {
                // Each projection receives a copy holding one sweep and an empty queue, timed at
                // the sweep's evaluation rather than the current run.
                var projected = record with
                {
                    Outcome = MetadataDriftRunOutcome.Swept,
                    Sweep = sweep,
                    AttemptedAtUtc = sweep.EvaluatedAtUtc,
                    PendingChangeProjections = Array.Empty<MetadataDriftSweep>()
                };
                await _changeProjector!.ProjectAsync(projected, ct);
                projectedCount++;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                break;
            }
        }
        // If nothing was projected, the record is returned without another write.
        return projectedCount == 0
            ? Result<MetadataDriftRunRecord>.Success(record)
            : Record(record with { PendingChangeProjections = remaining.Skip(projectedCount).ToArray() });
    }

    public Result<MetadataDriftRunRecord?> GetLastRun(string commissionId)
    {
        var exists = _commissions.Get(commissionId);
        return exists.IsFailure
            ? Result<MetadataDriftRunRecord?>.Failure(exists.Error!)
            : _state.GetLastRun(commissionId);
    }

    public Result<IReadOnlyList<LoftDriftStatus>> ListStatus()
    {
        var commissions = _commissions.List();
        if (commissions.IsFailure)
            return Result<IReadOnlyList<LoftDriftStatus>>.Failure(commissions.Error!);
        var rows = new List<LoftDriftStatus>(commissions.Value!.Count);
        foreach (var commission in commissions.Value)
        {
            var lastRun = _state.GetLastRun(commission.CommissionId);
            // A failed last-run read shows as no run for that row instead of failing the whole
            // listing.
            rows.Add(new LoftDriftStatus(commission, lastRun.IsSuccess ? lastRun.Value : null));
        }
        return Result<IReadOnlyList<LoftDriftStatus>>.Success(rows);
    }

    public Result<bool> ResetBaseline(string commissionId)
    {
        var exists = _commissions.Get(commissionId);
        return exists.IsFailure
            ? Result<bool>.Failure(exists.Error!)
            : _state.ClearBaseline(commissionId);
    }

    /// <summary>
    /// On success, returns the same record that was passed in, so callers can chain it into replay.
    /// </summary>
    private Result<MetadataDriftRunRecord> Record(MetadataDriftRunRecord record)
    {
        var saved = _state.SaveLastRun(record);
        return saved.IsFailure
            ? Result<MetadataDriftRunRecord>.Failure(saved.Error!)
            : Result<MetadataDriftRunRecord>.Success(record);
    }
}
