/*
 * Turns one sweep of dependency reachability readings into alerts by comparing them with the
 * stored baseline. Evaluate calls Prepare, which checks the input and the stored history, compares
 * each reading with its prior one, asks the throttle which findings to report, and builds the next
 * baseline, throttle state and sweep without writing anything. Evaluate then commits all of these
 * in one store call, together with a run record. Prepare reads the store snapshot, so it must run
 * before the commit, and the snapshot it read is handed back as the expected state for that
 * commit. A failure in either step becomes a sweep that carries one limit and no alerts.
 */
using Belrorex.Core;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Compares one sweep of witnessed observations with the stored baseline and
/// produces alert values. It does not read credentials, sleep, watch files or
/// open channels: those are separately testable concerns.
/// </summary>
public sealed class ReachabilityEvaluator : IReachabilityEvaluator
{
    /// <summary>
    /// Read once per sweep for the baseline and throttle snapshot, and written only through
    /// CommitSweep in Evaluate.
    /// </summary>
    private readonly IReachabilityStateStore _store;

    /// <summary>
    /// Decides per fingerprint whether a finding is reported, then folds all of the sweep's
    /// decisions into the next throttle state.
    /// </summary>
    private readonly DriftAlertThrottle _throttle;
    /// <summary>
    /// Built from the optional target guard, which is passed through as given, including null.
    /// </summary>
    private readonly ReachabilityAdmission _admission;

    public ReachabilityEvaluator(IReachabilityStateStore store, DriftAlertThrottle throttle, IDependencyTargetGuard? targets = null)
    {
        _store = store;
        _throttle = throttle;
        _admission = new ReachabilityAdmission(targets);
    }

    /// <summary>
    /// Prepares one sweep and commits its baseline, throttle state and run record.
    /// A failed read or commit yields a sweep carrying a single limit and
    /// replaces neither baseline nor throttle state.
    /// </summary>
    public ReachabilitySweep Evaluate(LoftCommission commission, IReadOnlyList<DependencyObservation> observations, DateTimeOffset nowUtc)
    {
        Result<PreparedReachabilitySweep> prepared = Prepare(commission, observations, nowUtc);
        // Every Prepare failure ends here: invalid input, scope mismatch, an unreadable store or
        // invalid history. The real error code is kept, but the detail text is the same for all of
        // them.
        if (prepared.IsFailure)
        {
            return Unresolved(commission, observations, nowUtc, prepared.Error.Code,
                "Reachability state could not be read; stored history was not replaced.");
        }

        PreparedReachabilitySweep value = prepared.Value!;
        // Expected is the snapshot that Prepare read. The new baseline, the applied throttle state
        // and the run record go to the store in one call.
        Result<ReachabilityRunRecord> committed = _store.CommitSweep(value.Expected, value.Baseline,
            value.Throttle, new ReachabilityRunRecord
            {
                CommissionId = commission.CommissionId,
                AttemptedAtUtc = nowUtc,
                Outcome = ReachabilityRunOutcome.Swept,
                ScheduleDetail = "Evaluation completed.",
                Sweep = value.Sweep
            });
        // On a failed commit the prepared alerts are dropped, and the caller gets only the
        // single-limit sweep.
        if (!committed.IsSuccess)
        {
            return Unresolved(commission, observations, nowUtc, committed.Error.Code,
                "Reachability state could not be committed; no new baseline was confirmed.");
        }
        return value.Sweep;
    }

    /// <summary>
    /// Does all the comparison and throttling work but writes nothing. Its result is meant to be
    /// passed to CommitSweep, as Evaluate does.
    /// </summary>
    public Result<PreparedReachabilitySweep> Prepare(LoftCommission commission, IReadOnlyList<DependencyObservation> observations, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(commission);
        ArgumentNullException.ThrowIfNull(observations);
        // The reading count must equal the declaration count. For example, three declared
        // dependencies need exactly three readings, and two or four readings reject the sweep
        // before the store is read.
        if (!_admission.Declarations(commission.Dependencies) ||
            !_admission.Observations(observations, nowUtc, legacy: false) ||
            observations.Count != commission.Dependencies.Count)
        {
            return Result<PreparedReachabilitySweep>.Failure(Error.Create("LOFT_REACHABILITY_INPUT_INVALID", "A sweep requires unique valid declarations and exactly one well-formed reading per dependency."));
        }
        // Dependency ids are matched ordinally, so they are case-sensitive.
        Dictionary<string, LoftDependency> declared = commission.Dependencies.ToDictionary(d => d.DependencyId, StringComparer.Ordinal);
        List<ReachabilityLimit> limits = [];
        // Each reading must name a declared dependency with the same kind, and its
        // DeclarationDigest must equal that declaration's ScopeDigest. One mismatch rejects the
        // whole sweep.
        if (observations.Any(o => !declared.TryGetValue(o.DependencyId, out LoftDependency? declaration) ||
            o.Kind != declaration.Kind || o.DeclarationDigest != declaration.ScopeDigest()))
        {
            return Result<PreparedReachabilitySweep>.Failure(Error.Create("LOFT_REACHABILITY_SCOPE_MISMATCH", "A reading does not match its declared dependency scope; no sweep state was committed."));
        }

        ReachabilityObservationRedactor redactor = new();
        // Redaction happens before any comparison, limit or baseline uses the readings, so the
        // baseline that gets committed holds only the redacted values.
        observations = observations.Select(o => redactor.Redact(o)).ToArray();
        Result<ReachabilityStateSnapshot> currentState = _store.ReadSnapshot(commission.CommissionId);
        if (currentState.IsFailure)
        {
            return Result<PreparedReachabilitySweep>.Failure(currentState.Error);
        }
        DependencyReachabilityBaseline? baseline = currentState.Value!.Baseline;
        // A commission's first sweep has no stored throttle state and starts from an empty one.
        DriftThrottleState throttle = currentState.Value.Throttle ?? new DriftThrottleState { CommissionId = commission.CommissionId };

        // Baseline checks run only when a baseline exists, but throttle checks always run. History
        // stamped after nowUtc is rejected: a baseline observed at 10:05 fails a sweep evaluated
        // at 10:00.
        if (baseline is not null && (!_admission.Baseline(baseline, commission.CommissionId) || baseline.ObservedAtUtc > nowUtc) ||
            !_admission.Throttle(throttle, commission.CommissionId) || throttle.Entries.Any(e => e.LastReportedAtUtc > nowUtc))
        {
            return Result<PreparedReachabilitySweep>.Failure(Error.Create("LOFT_REACHABILITY_HISTORY_INVALID", "Stored observations or suppression history are invalid or newer than this sweep; history was not replaced."));
        }
        // Prior readings are redacted the same way as current ones, so signatures are compared
        // like for like. With no baseline this dictionary is empty.
        Dictionary<string, DependencyObservation> prior = (baseline?.Observations ?? Array.Empty<DependencyObservation>())
            .Select(o => redactor.Redact(o)).ToDictionary(o => o.DependencyId, StringComparer.Ordinal);
        List<(DependencyObservation Current, MetadataDriftFinding Finding)> findings = [];
        // Ordinal id order makes the order of limits and findings repeatable between runs.
        foreach (DependencyObservation observation in observations.OrderBy(o => o.DependencyId, StringComparer.Ordinal))
        {
            // A reading's own limit code becomes a sweep limit. The reading is still compared
            // below.
            if (!string.IsNullOrWhiteSpace(observation.LimitCode))
            {
                limits.Add(new ReachabilityLimit(observation.LimitCode!, DriftValueRedactor.Redact(observation.Detail) ?? "No further detail.", observation.DependencyId));
            }
            prior.TryGetValue(observation.DependencyId, out DependencyObservation? before);
            // A prior reading is only comparable when the baseline schema is current and the digest and
            // kind still match. Otherwise it is treated as absent, so no recovery or identity
            // change can be raised across a scope change.
            if (before is not null && (baseline!.SchemaVersion != DependencyReachabilityBaseline.CurrentSchemaVersion || before.DeclarationDigest is null ||
                before.DeclarationDigest != observation.DeclarationDigest || before.Kind != observation.Kind))
            {
                limits.Add(new ReachabilityLimit("LOFT_REACHABILITY_SCOPE_CHANGED", "Prior observations have a different or unverified declaration scope; no recovery or identity comparison was made.", observation.DependencyId));
                before = null;
            }
            // Each raw finding is redacted before it is paired with its reading.
            foreach (MetadataDriftFinding raw in Compare(before, observation))
            {
                findings.Add((observation, DriftValueRedactor.Redact(raw)));
            }
        }

        List<ReachabilityAlert> raised = [];
        List<(string Fingerprint, DriftThrottleDecision Decision)> decisions = [];
        foreach ((DependencyObservation observation, MetadataDriftFinding finding) in findings)
        {
            // The fingerprint includes the commission id, the literal "reachability", the
            // declaration digest and the finding. The same finding under a new declaration scope
            // therefore gets a new fingerprint and is throttled separately.
            string fingerprint = MetadataDriftEvaluator.Fingerprint($"{commission.CommissionId}/reachability/{observation.DeclarationDigest}", finding);
            DriftThrottleDecision decision = _throttle.Decide(throttle, fingerprint, commission.Artifact.Schedule.CheckIntervalMinutes, nowUtc);
            // Every decision is kept, whether it is reported or not, so Apply can update
            // suppression state for suppressed repeats too.
            decisions.Add((fingerprint, decision));
            if (decision.Report)
            {
                declared.TryGetValue(observation.DependencyId, out LoftDependency? dependency);
                raised.Add(ToAlert(commission, dependency, observation, finding, fingerprint, decision, nowUtc));
            }
        }

        // Used only for ObservedCount. NotObserved readings are excluded from the count.
        DependencyObservation[] observed = observations.Where(o => o.Reachability != DependencyReachability.NotObserved).ToArray();
        // The next baseline stores every reading, NotObserved ones included. So after Unreachable,
        // then NotObserved, then Reachable, no recovery is raised, because the prior reading is
        // NotObserved.
        DependencyReachabilityBaseline next = new()
        {
            CommissionId = commission.CommissionId,
            ObservedAtUtc = nowUtc,
            Observations = observations
        };
        ReachabilitySweep sweep = new()
        {
            CommissionId = commission.CommissionId,
            EvaluatedAtUtc = nowUtc,
            DeclaredCount = commission.Dependencies.Count,
            ObservedCount = observed.Length,
            BaselineEstablished = baseline is null,
            Alerts = raised
                .OrderByDescending(alert => alert.Classification == MetadataDriftClassification.Breaking)
                .ThenByDescending(alert => alert.Severity)
                .ThenBy(alert => alert.Family, StringComparer.Ordinal)
                .ThenBy(alert => alert.Dependency.DependencyId, StringComparer.Ordinal)
                .ToArray(),
            Limits = limits
        };
        // The throttle state is applied here but not persisted. Persisting happens only through
        // CommitSweep.
        return Result<PreparedReachabilitySweep>.Success(new PreparedReachabilitySweep(currentState.Value, next,
            _throttle.Apply(throttle, decisions, nowUtc), sweep));
    }

    /// <summary>
    /// Reports zero observed readings and no alerts whatever was read. A null dependency list gives
    /// a declared count of zero.
    /// </summary>
    private static ReachabilitySweep Unresolved(LoftCommission commission, IReadOnlyList<DependencyObservation> observations, DateTimeOffset nowUtc, string code, string detail) =>
        new()
        {
            CommissionId = commission.CommissionId,
            EvaluatedAtUtc = nowUtc,
            DeclaredCount = commission.Dependencies?.Count ?? 0,
            ObservedCount = 0,
            Limits = [new ReachabilityLimit(code, detail)]
        };

    /// <summary>
    /// NotObserved readings produce no findings. Otherwise at most one state finding comes from the
    /// switch, plus an optional identity-change finding.
    /// </summary>
    private static IReadOnlyList<MetadataDriftFinding> Compare(DependencyObservation? prior, DependencyObservation current)
    {
        if (current.Reachability == DependencyReachability.NotObserved)
        {
            return [];
        }
        string family = ReachabilityFamilies.For(current.Kind);
        List<MetadataDriftFinding> findings = [];
        switch (current.Reachability)
        {
            case DependencyReachability.Unreachable:
                findings.Add(new MetadataDriftFinding
                {
                    Family = family,
                    Signal = "LOFT_REACHABILITY_DEPENDENCY_UNREACHABLE",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"'{current.DependencyId}' is not answering.",
                    Subject = current.DependencyId,
                    PriorValue = Describe(prior),
                    CurrentValue = current.Detail
                });
                break;
            case DependencyReachability.AuthenticationFailed:
                findings.Add(new MetadataDriftFinding
                {
                    Family = family,
                    Signal = "LOFT_REACHABILITY_AUTHENTICATION_FAILED",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"'{current.DependencyId}' is answering and refused the credential Loft holds for it.",
                    Subject = current.DependencyId,
                    PriorValue = Describe(prior),
                    CurrentValue = current.Detail
                });
                break;
            // A recovery needs a prior reading that was Unreachable or AuthenticationFailed.
            // Reachable after Reachable, or with no prior reading, adds nothing here.
            case DependencyReachability.Reachable when prior?.Reachability == DependencyReachability.Unreachable:
                findings.Add(Recovery(family, current, "LOFT_REACHABILITY_DEPENDENCY_RECOVERED", $"'{current.DependencyId}' is answering again.", prior));
                break;
            case DependencyReachability.Reachable when prior?.Reachability == DependencyReachability.AuthenticationFailed:
                findings.Add(Recovery(family, current, "LOFT_REACHABILITY_AUTHENTICATION_RECOVERED", $"'{current.DependencyId}' accepted the credential again.", prior));
                break;
        }
        // This check runs apart from the switch and needs non-empty signatures on both readings.
        // Reachable after Unreachable with a changed signature gives two findings: a recovery and
        // an identity change.
        if (current.Reachability == DependencyReachability.Reachable &&
            prior is { Signature.Length: > 0 } priorAnswer &&
            current.Signature is { Length: > 0 } signature &&
            !string.Equals(priorAnswer.Signature, signature, StringComparison.Ordinal))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = family,
                Signal = "LOFT_REACHABILITY_DEPENDENCY_IDENTITY_CHANGED",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"'{current.DependencyId}' is answering, and what answers identifies itself differently.",
                Subject = current.DependencyId,
                PriorValue = priorAnswer.Signature,
                CurrentValue = signature
            });
        }
        return findings;
    }

    /// <summary>
    /// Recoveries are Benign. The current value is the new signature, or "answering" when there is
    /// none.
    /// </summary>
    private static MetadataDriftFinding Recovery(string family, DependencyObservation current, string signal, string summary, DependencyObservation prior) =>
        new()
        {
            Family = family,
            Signal = signal,
            Classification = MetadataDriftClassification.Benign,
            Summary = summary,
            Subject = current.DependencyId,
            PriorValue = Describe(prior),
            CurrentValue = current.Signature ?? "answering"
        };

    /// <summary>
    /// Gives the prior state and its round-trip timestamp, for example "Unreachable at
    /// 2000-01-01T00:00:00.0000000+00:00", or null when there was no prior reading.
    /// </summary>
    private static string? Describe(DependencyObservation? observation) =>
        observation is null ? null : $"{observation.Reachability} at {observation.ObservedAtUtc:O}";

    /// <summary>
    /// Copies the finding, the commission's ownership contacts and the throttle's count of
    /// suppressed repeats. The dependency lookup supplies the target and description.
    /// </summary>
    private static ReachabilityAlert ToAlert(LoftCommission commission, LoftDependency? dependency, DependencyObservation observation, MetadataDriftFinding finding, string fingerprint, DriftThrottleDecision decision, DateTimeOffset nowUtc) =>
        new()
        {
            CommissionId = commission.CommissionId,
            Family = finding.Family,
            Signal = finding.Signal,
            Classification = finding.Classification,
            Severity = Severity(finding),
            Summary = finding.Summary,
            Dependency = new DependencyCitation
            {
                DependencyId = observation.DependencyId,
                Kind = observation.Kind,
                Target = dependency?.Target ?? "(no longer declared)",
                Description = dependency?.Description
            },
            PriorValue = finding.PriorValue,
            CurrentValue = finding.CurrentValue,
            Owner = commission.Ownership.Owner,
            Contact = commission.Ownership.Contact,
            EscalationContact = commission.Ownership.EscalationContact,
            DetectedAtUtc = nowUtc,
            Fingerprint = fingerprint,
            SuppressedRepeats = decision.SuppressedRepeats
        };

    /// <summary>
    /// Benign findings are NonMaterial, unreachable findings are Critical, and authentication
    /// failures and identity changes are Material.
    /// </summary>
    private static Core.Domain.Conformance.Readiness.CommissionedAssertionSeverity Severity(MetadataDriftFinding finding) =>
        finding.Classification == MetadataDriftClassification.Benign
            ? Core.Domain.Conformance.Readiness.CommissionedAssertionSeverity.NonMaterial
            : finding.Signal == "LOFT_REACHABILITY_DEPENDENCY_UNREACHABLE"
                ? Core.Domain.Conformance.Readiness.CommissionedAssertionSeverity.Critical
                : Core.Domain.Conformance.Readiness.CommissionedAssertionSeverity.Material;
}
