using Belrorex.Core;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

public sealed class LoftReachabilityService : ILoftReachabilityService
{
    private readonly ILoftCommissionStore _commissions;
    private readonly ICommissionCheckScheduler _scheduler;
    private readonly IReachabilityEvaluator _evaluator;
    private readonly IReachabilityStateStore _state;
    private readonly IDependencyCredentialReader _credentials;
    private readonly IReadOnlyDictionary<LoftDependencyKind, IDependencyReachabilityProbe> _probes;
    private readonly DriftProbeRetryPolicy _retry;
    private readonly ReachabilityAdmission _admission;

    public LoftReachabilityService(
        ILoftCommissionStore commissions,
        ICommissionCheckScheduler scheduler,
        IReachabilityEvaluator evaluator,
        IReachabilityStateStore state,
        IDependencyCredentialReader credentials,
        IEnumerable<IDependencyReachabilityProbe> probes,
        DriftProbeRetryPolicy retry,
        IDependencyTargetGuard? targets = null)
    {
        ArgumentNullException.ThrowIfNull(probes);
        _commissions = commissions;
        _scheduler = scheduler;
        _evaluator = evaluator;
        _state = state;
        _credentials = credentials;
        _retry = retry;
        // A null guard is passed through as is, and the admission decides how declarations are
        // checked without one.
        _admission = new ReachabilityAdmission(targets);

        // When several probes report the same kind, the one registered last wins, so a later
        // registration overrides an earlier one instead of throwing on a duplicate key.
        _probes = probes.GroupBy(static p => p.Kind)
            .ToDictionary(static g => g.Key, static g => g.Last());
    }

    public async Task<Result<ReachabilityRunRecord>> RunAsync(string commissionId, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        // Checking the token first means a cancelled request takes no lease and touches no store.
        cancellationToken.ThrowIfCancellationRequested();

        // The whole run belongs to one contender, and the boundary probes
        // sweeps of *different* commissionings concurrently, so neither
        // property is free: the attempt count is read and then charged, and
        // the observations are computed against one manifest and time-stamped
        // with it. The lease closes both — a sweep's legs all happen while it
        // is held, and a second run for the *same* commissioning cannot
        // overtake it (see ILoftCommissionStore.AcquireCheckLease).
        var check = _commissions.AcquireCheckLease(commissionId);
        if (check.IsFailure) return Result<ReachabilityRunRecord>.Failure(check.Error!);
        // The lease is disposed only when the method returns, so it stays held across every
        // awaited probe leg and the commit, including on every early return.
        using var heldCheck = check.Value!;

        var commissionResult = _commissions.Get(commissionId);
        if (commissionResult.IsFailure) return Result<ReachabilityRunRecord>.Failure(commissionResult.Error!);
        var commission = commissionResult.Value!;

        // A stored value goes through the same constructor a CLI value does: a
        // declaration hand-edited on disk into an unrepresentable name must
        // neither mint a trip-wire on a sweep nor store the name as the
        // last-run owner the boundary reports through lint and diagnose.
        if (!_admission.Declarations(commission.Dependencies))
        {
            return Result<ReachabilityRunRecord>.Failure(Error.Create(
                "LOFT_REACHABILITY_INPUT_INVALID",
                "Stored dependency declarations are invalid; no reachability check was started."));
        }

        var decision = _scheduler.Decide(commission, nowUtc);
        // Any action other than Run or Wait is recorded as a policy denial. Both outcomes are
        // still saved as the last run, so status reports show why no sweep happened. No attempt is
        // charged and no credential is read.
        if (decision.Action != LoftScheduleAction.Run)
        {
            // These early records carry no sweep, and nothing else in the state is changed.
            return Record(new ReachabilityRunRecord
            {
                CommissionId = commission.CommissionId,
                Outcome = decision.Action == LoftScheduleAction.Wait
                    ? ReachabilityRunOutcome.Waiting
                    : ReachabilityRunOutcome.Blocked,
                AttemptedAtUtc = nowUtc,
                ScheduleCode = decision.Code,
                ScheduleDetail = decision.Detail,
                NextEligibleAtUtc = decision.NextEligibleAtUtc
            });
        }

        if (commission.Dependencies.Count == 0)
        {
            // A sweep that observed nothing is still a sweep, and it has
            // consumed a declared boundary exactly like one that observed every
            // dependency as reachable. Without this the attempt left no trace:
            // the commissioning still read as never checked, its attempts never
            // touched the rate limit, and lint kept reporting "no declared
            // dependency has been observed" — while a recorded run sat in the
            // same store. The record carries an empty sweep rather than no
            // sweep, because the two are answered for differently: this one
            // expects nothing and matches everything, which is what declaring
            // nothing means; no sweep at all is what lint condemns.
            return Record(new ReachabilityRunRecord
            {
                CommissionId = commission.CommissionId,
                Outcome = ReachabilityRunOutcome.Swept,
                AttemptedAtUtc = nowUtc,
                ScheduleDetail = decision.Detail,
                Sweep = new ReachabilitySweep
                {
                    CommissionId = commission.CommissionId,
                    EvaluatedAtUtc = nowUtc,
                    DeclaredCount = 0,
                    ObservedCount = 0,
                    Limits = new[]
                    {
                        new ReachabilityLimit(
                            "LOFT_REACHABILITY_NO_DEPENDENCIES_DECLARED",
                            "No dependency is declared under this commissioning, so a sweep that raised nothing raised nothing about nothing. Declare one with `belrorex loft reachability declare`.")
                    }
                }
            });
        }

        // This is the last point where cancellation leaves nothing behind. After the next two
        // lines, the attempt is charged even if the sweep is abandoned.
        cancellationToken.ThrowIfCancellationRequested();
        var started = _scheduler.RecordCheckStarted(commission, nowUtc);
        // The attempt is charged only if the stored commissioning still equals the one the
        // schedule decision was made against. A stale copy fails here before any credential is
        // read or any probe runs.
        var attempt = _commissions.SaveIfUnchanged(started, expected: commission);
        if (attempt.IsFailure) return Result<ReachabilityRunRecord>.Failure(attempt.Error!);

        // The credential lifetime is the probe lifetime, and the only place
        // that knows where a probe leg ends is the boundary holding the
        // probes. Everything above this line needs no credential, so a
        // missing grant is reported without materialising one.
        using var sweepCredentials = new SweepCredentialReader(_credentials);
        // The timeout is taken from the commissioning with the started attempt recorded, not from
        // the one first loaded, so both the probes and the evaluator see the same manifest.
        var context = new DependencyProbeContext(
            TimeSpan.FromSeconds(started.Artifact.Schedule.RequestTimeoutSeconds),
            nowUtc,
            sweepCredentials);

        // Dependencies are probed one at a time in declared order. Each leg's retries finish
        // before the next leg starts, which keeps the sweep inside the declared rate limit.
        var observations = new List<DependencyObservation>(started.Dependencies.Count);
        foreach (var dependency in started.Dependencies)
        {
            cancellationToken.ThrowIfCancellationRequested();
            observations.Add(await ObserveAsync(dependency, context, cancellationToken).ConfigureAwait(false));
        }

        // The redactor's place is this line: once an observation is flattened
        // into the baseline or the audit record, a value that arrived on it is
        // stored as ordinary bytes, and no later stage can tell it from one
        // that was always this string.
        var redactor = new ReachabilityObservationRedactor();
        var flattened = observations.Select(o => o is null ? null! : redactor.Redact(o, sweepCredentials.Redact)).ToArray();
        // Prepare sees only the redacted observations, so the baseline and throttle it derives are
        // built from the same bytes that are later checked and stored.
        var prepared = _evaluator.Prepare(started, flattened, nowUtc);
        if (prepared.IsFailure) return Result<ReachabilityRunRecord>.Failure(prepared.Error!);

        // The leg above is the only cancellable await in a sweep. Probes swallow
        // their own cancellation (DependencyReachabilityProbes.Classify) by
        // design — a redaction that could throw is not one — so a token consumed
        // during the legs arrives here as a completed prepare, and the commit's
        // own variant would write the sweep it was told to abandon. Re-reading
        // the token is what makes the variant's "commits nothing" true at the
        // boundary: the attempt record above is the sweep's only trace.
        cancellationToken.ThrowIfCancellationRequested();
        var batch = prepared.Value!;
        var result = new ReachabilityRunRecord
        {
            CommissionId = commission.CommissionId,
            Outcome = ReachabilityRunOutcome.Swept,
            AttemptedAtUtc = nowUtc,
            ScheduleDetail = decision.Detail,
            Sweep = batch.Sweep
        };
        // The check serialises the same baseline, throttle and run record that the commit writes.
        // Anything committed has therefore passed this test, and a change to the commit arguments
        // must be mirrored here.
        if (sweepCredentials.ContainsMaterial(MetadataDriftJson.Serialize(new { batch.Baseline, batch.Throttle, Run = result })))
        {
            // Defence for every byte after the probes: a value that fits the
            // grammar field or URL form this tool formats is the one the
            // pattern list cannot name, and committing it would turn the state
            // file into a second, longer-lived copy of operator material.
            return Result<ReachabilityRunRecord>.Failure(Error.Create(
                "LOFT_REACHABILITY_EVIDENCE_WITHHELD",
                "The candidate evidence contains resolved credential material; no sweep state was committed."));
        }
        // The expected state from prepare lets the store reject the commit if the stored state
        // moved since the sweep was evaluated.
        return _state.CommitSweep(batch.Expected, batch.Baseline, batch.Throttle, result);
    }

    public Result<ReachabilityRunRecord> GetLastRun(string commissionId)
    {
        // The commission lookup comes first, so an unknown id is reported as such rather than as
        // an empty or missing run.
        var commissionResult = _commissions.Get(commissionId);
        if (commissionResult.IsFailure) return Result<ReachabilityRunRecord>.Failure(commissionResult.Error!);
        return _state.GetLastRun(commissionId);
    }

    public Result<IReadOnlyList<LoftReachabilityStatus>> ListStatus()
    {
        var commissions = _commissions.List();
        if (commissions.IsFailure) return Result<IReadOnlyList<LoftReachabilityStatus>>.Failure(commissions.Error!);

        var statuses = new List<LoftReachabilityStatus>(commissions.Value!.Count);
        foreach (var commission in commissions.Value)
        {
            var run = _state.GetLastRun(commission.CommissionId);
            // One unreadable run record fails the whole listing instead of leaving that
            // commissioning out of the report.
            if (run.IsFailure) return Result<IReadOnlyList<LoftReachabilityStatus>>.Failure(run.Error!);
            // A commissioning that has never run is still listed, carrying whatever value the
            // store returned for no run.
            statuses.Add(new LoftReachabilityStatus(commission, run.Value));
        }
        return Result<IReadOnlyList<LoftReachabilityStatus>>.Success(statuses);
    }

    private async Task<DependencyObservation> ObserveAsync(
        LoftDependency dependency,
        DependencyProbeContext context,
        CancellationToken cancellationToken)
    {
        // A kind with no probe still yields an observation, so the sweep keeps one entry per
        // declared dependency and the declared and observed counts stay comparable.
        if (!_probes.TryGetValue(dependency.Kind, out var probe))
        {
            return DependencyObservation.NotObserved(
                dependency,
                context.NowUtc,
                "LOFT_REACHABILITY_NO_PROBE_FOR_KIND",
                $"No registered probe speaks for a {dependency.Kind} dependency on this host.");
        }

        // Only an observation of an unreachable dependency is retried, within
        // the bounds of the retry policy.
        return await _retry.ExecuteAsync(
            (_, token) => probe.ObserveAsync(dependency, context, token),
            static observation => observation.Reachability != DependencyReachability.Unreachable,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    // A run the store refuses to record is reported as a failure rather than
    // as a completed run.
    private Result<ReachabilityRunRecord> Record(ReachabilityRunRecord record)
    {
        // This path overwrites only the last-run record and does not go through the sweep commit,
        // so the baseline and throttle are left untouched.
        var saved = _state.SaveLastRun(record);
        return saved.IsFailure ? Result<ReachabilityRunRecord>.Failure(saved.Error!) : Result<ReachabilityRunRecord>.Success(record);
    }
}
