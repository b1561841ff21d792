/*
 * Runs one health check of a commission and reports back observations, alerts and coverage limits.
 * The scheduler decides whether to run and the authorizer supplies the monitored inventory. A skip
 * or an unresolved credential returns early, with no observations and the commission handed back
 * unchanged. Otherwise each registered probe family takes the assertions it claims, passes the
 * safety gate for the endpoint, and observes them in turn. The observations then go through the
 * budget evaluator against the stored per-assertion state. That state is saved, and the alerts are
 * built from the verdicts.
 */
namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// One run of a commission's health loop: resolve the readable inventory,
/// admit each monitored assertion against its family and the endpoint
/// posture, observe, evaluate the budgets, persist what carries forward.
///
/// This type owns no credentials and writes no verdict and no release
/// record. Its only outputs are observations, alerts, and coverage limits —
/// so a run can neither relax any gate nor manufacture a clean pass.
/// </summary>
public sealed class CommissionHealthRunner
{
    private readonly ICommissionedAssertionAuthorizer _authorizer;
    private readonly ICommissionCheckScheduler _scheduler;
    /// <summary>
    /// Held as an array taken once in the constructor, so the families and their order stay fixed
    /// for every run of this instance.
    /// </summary>
    private readonly IReadOnlyList<ICommissionHealthProbe> _families;
    private readonly ProbeSafetyGate _gate;
    private readonly HealthBudgetEvaluator _budgets;
    private readonly IAssertionHealthStateStore _states;
    private readonly IProbeCredentialResolver _credentials;

    public CommissionHealthRunner(
        ICommissionedAssertionAuthorizer authorizer,
        ICommissionCheckScheduler scheduler,
        IEnumerable<ICommissionHealthProbe> families,
        ProbeSafetyGate gate,
        HealthBudgetEvaluator budgets,
        IAssertionHealthStateStore states,
        IProbeCredentialResolver credentials)
    {
        _authorizer  = authorizer  ?? throw new ArgumentNullException(nameof(authorizer));
        _scheduler   = scheduler   ?? throw new ArgumentNullException(nameof(scheduler));
        _families    = (families   ?? throw new ArgumentNullException(nameof(families))).ToArray();
        _gate        = gate        ?? throw new ArgumentNullException(nameof(gate));
        _budgets     = budgets     ?? throw new ArgumentNullException(nameof(budgets));
        _states      = states      ?? throw new ArgumentNullException(nameof(states));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
    }

    public async Task<CommissionHealthRunResult> RunAsync(
        LoftCommission commission,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(commission);

        // Both the decision and the inventory are computed before the action is checked, so the
        // inventory's limits are reported even on a skipped run.
        var decision  = _scheduler.Decide(commission, nowUtc);
        var inventory = _authorizer.Authorize(commission, nowUtc);

        if (decision.Action != LoftScheduleAction.Run)
        {
            // Passing the commission back unchanged means no check is recorded as started, unlike
            // the completed path at the end.
            return new CommissionHealthRunResult(commission.CommissionId, false, decision,
                [], [], inventory.Limits, NextCheckStateAfterRun: commission);
        }

        // Resolve the operator-bound credential. A credential that cannot be
        // resolved REFUSES the credentialed probe — it does not manufacture a
        // read that never happened.
        var credential = await _credentials
            .ResolveAsync(commission, ct)
            .ConfigureAwait(false);

        if (!credential.Resolved)
        {
            // The credential limit goes after the inventory's own limits. Its detail falls back to
            // a fixed message when the resolver gives none.
            var refusal = inventory.Limits.Append(new LoftCoverageLimit(
                "LOFT_COVERAGE_CREDENTIAL_UNRESOLVED",
                credential.FailureDetail ?? "The bound credential could not be resolved."));
            return new CommissionHealthRunResult(commission.CommissionId, false, decision,
                [], Array.Empty<CommissionHealthAlert>(), refusal.ToArray(), commission);
        }

        var artifact = commission.Artifact;
        var context  = new CommissionHealthProbeContext(
            commission.CommissionId, artifact.Endpoint, artifact.Schedule, nowUtc, credential.Authorization);

        var limitsFound  = new List<LoftCoverageLimit>(inventory.Limits);
        var observations = new List<HealthObservation>();
        // Records every assertion any family claimed, whether or not that family was admitted, for
        // the unclaimed sweep below.
        var claimed      = new HashSet<string>(StringComparer.Ordinal);

        foreach (var family in _families)
        {
            // An assertion can be claimed by more than one family. Each family that claims it
            // observes it, so several observations may arrive for one id.
            var claimedHere = inventory.Monitored.Where(family.Claims).ToArray();
            if (claimedHere.Length == 0) continue;

            // Marking these as claimed before the gate check means a refused assertion gets only
            // the refusal limit, not also the no-family limit.
            foreach (var a in claimedHere) claimed.Add(a.AssertionId);

            var admission = _gate.Admit(family, artifact.Endpoint);
            if (!admission.Permitted)
            {
                // Adds the gate's own limit once for the family, then one limit per refused
                // assertion so each one is named.
                limitsFound.Add(admission.Limit!);
                foreach (var refusedAssertion in claimedHere)
                    limitsFound.Add(new LoftCoverageLimit(
                        "LOFT_COVERAGE_MUTATING_PROBE_REFUSED",
                        $"Not watched: family '{family.FamilyId}' may not run against {artifact.Endpoint.Environment}.",
                        refusedAssertion.AssertionId));
                continue;
            }

            // Families are awaited one at a time in registration order, so their observations keep
            // that order.
            observations.AddRange(await family.ObserveAsync(context, claimedHere, ct).ConfigureAwait(false));
        }

        // For example, an assertion of a kind that no family claims gets exactly one limit here
        // that names its kind.
        foreach (var a in inventory.Monitored)
            if (!claimed.Contains(a.AssertionId))
                limitsFound.Add(new LoftCoverageLimit(
                    "LOFT_COVERAGE_NO_FAMILY_CLAIMS_ASSERTION",
                    $"No registered monitor family claims kind '{a.Kind}'.", a.AssertionId));

        var alerts = Evaluate(commission, inventory, observations, nowUtc);

        return new CommissionHealthRunResult(
            commission.CommissionId, true, decision, observations, alerts, limitsFound,
            NextCheckStateAfterRun: _scheduler.RecordCheckStarted(commission, nowUtc));
    }

    private IReadOnlyList<CommissionHealthAlert> Evaluate(
        LoftCommission commission,
        LoftCommissionInventory inventory,
        IReadOnlyList<HealthObservation> observations,
        DateTimeOffset nowUtc)
    {
        var artifact = commission.Artifact;
        // For example, a schedule timeout of 30 seconds becomes a 30-second TimeSpan, which the
        // budget evaluator receives.
        var timeout  = TimeSpan.FromSeconds(artifact.Schedule.RequestTimeoutSeconds);

        // ToDictionary throws if the inventory holds two monitored assertions with the same id.
        var byId = inventory.Monitored.ToDictionary(a => a.AssertionId, StringComparer.Ordinal);
        var persisted = _states.Load(commission.CommissionId);
        // Working on a copy of the loaded states means the stored ones are replaced only by the
        // Save below. States of assertions that were not observed this run are carried forward
        // unchanged.
        var states = new Dictionary<string, AssertionHealthState>(persisted, StringComparer.Ordinal);
        var alerts = new List<CommissionHealthAlert>();

        foreach (var observation in observations)
        {
            // Observations for ids that are not in the monitored inventory are dropped and do not
            // touch any state.
            if (!byId.TryGetValue(observation.AssertionId, out var assertion)) continue;

            var current = states.TryGetValue(observation.AssertionId, out var s)
                ? s
                : HealthBudgetEvaluator.InitialState(observation.AssertionId);

            var verdict = _budgets.Evaluate(current, observation, timeout);
            // Writing the new state back before the next observation means a second observation of
            // the same id is judged from this one's outcome.
            states[observation.AssertionId] = verdict.State;

            // A verdict with no kind only updates state; it raises no alert.
            if (verdict.Kind is { } kind)
            {
                alerts.Add(new CommissionHealthAlert
                {
                    CommissionId         = commission.CommissionId,
                    AssertionId          = observation.AssertionId,
                    FamilyId             = observation.FamilyId,
                    Kind                 = kind,
                    Code                 = verdict.Code ?? "LOFT_HEALTH_SCHEMA_DRIFT",
                    // The severity is the commissioned assertion's, not the
                    // probe's: it was classified at commissioning and that holds.
                    Severity             = assertion.Severity,
                    CommissionedStatus   = assertion.LastStatus,
                    Detail               = verdict.Detail ?? observation.Detail,
                    EvidenceEnvelopeId   = artifact.EvidenceAnchor.EnvelopeId,
                    EvidenceSha256       = artifact.EvidenceAnchor.Sha256,
                    ConfirmingObservations = verdict.ConfirmingObservations,
                    RaisedAtUtc          = nowUtc
                });
            }
        }

        // The states are saved on every run that reaches evaluation, even when no alert was
        // raised.
        _states.Save(commission.CommissionId, states);
        return alerts;
    }
}
