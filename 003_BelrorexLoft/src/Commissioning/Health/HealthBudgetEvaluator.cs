using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// The pure decision the budget gate makes: one measured observation, the assertion's
/// rolling evidence, and the commissioned budgets in; one verdict (and the new rolling
/// state) out. It raises nothing, persists nothing, and reads no clock.
/// </summary>
/// <remarks>
/// Opening takes a configured run of consecutive breaching observations; a breach that is
/// already open is carried rather than re-raised. Recovery takes a HELD run of observations,
/// so one lucky probe cannot close an open alert; the closing record says how many
/// observations held.
/// </remarks>
public sealed class HealthBudgetEvaluator
{
    private readonly HealthBudgetPolicy _policy;

    /// <summary>
    /// A null policy falls back to the default budgets, so every evaluator has thresholds to
    /// compare against.
    /// </summary>
    public HealthBudgetEvaluator(HealthBudgetPolicy? policy = null)
    {
        _policy = policy ?? new HealthBudgetPolicy();
    }

    public HealthBudgetPolicy Policy => _policy;

    /// <summary>
    /// The state a never-observed assertion starts from.
    /// </summary>
    public static AssertionHealthState InitialState(string assertionId) =>
        new() { AssertionId = assertionId };

    public BudgetVerdict Evaluate(
        AssertionHealthState prior,
        HealthObservation observation,
        TimeSpan requestTimeout)
    {
        ArgumentNullException.ThrowIfNull(prior);
        ArgumentNullException.ThrowIfNull(observation);

        // The latency budget scales with the commissioned timeout. A 10 s timeout with a fraction
        // of 0.5 allows 5 s, and exactly 5 s is still within budget because the test is strict.
        var latencyBudget = requestTimeout * _policy.LatencyBudgetFraction;
        var latencyBreached = observation.Latency > latencyBudget;
        // Only NotObservable counts against the error budget; every other outcome, Drifted
        // included, is an observable sample. Latency is sampled either way.
        var observable = observation.Outcome != HealthObservationOutcome.NotObservable;
        var window = Append(prior.Window, new RollingSample(observable, latencyBreached));

        var drifted = observation.Outcome == HealthObservationOutcome.Drifted;
        // An unknown backlog depth never breaches, and a depth equal to the budget is still within
        // it.
        var backlogBreached = observation.BacklogDepth is { } depth && depth > _policy.BacklogDepthBudget;
        var budgetBreach = BudgetBreach(window);

        // A drift finding, a deep queue, or an exhausted rolling budget each count as a
        // breaching observation.
        // Once opened, a continuing breach is carried, never re-raised — re-raising it
        // would wake the operator every probe for one condition.
        var observationCreatesBreach = drifted || backlogBreached || budgetBreach is not null;
        // Code precedence is the observation's own code, then the backlog code, then the
        // rolling-budget code. It is only used when this observation opens an alert.
        var code = observation.Code ?? (backlogBreached
            ? "LOFT_HEALTH_PRIOR_AUTH_BACKLOG"
            : null)
            ?? budgetBreach;
        var detail = budgetBreach is not null && !drifted && !backlogBreached
            ? BudgetDetail(budgetBreach, window)
            : observation.Detail;

        // The two runs exclude each other: a breaching observation resets the holding run, and a
        // holding one resets the drift run.
        var newConsecutiveDrift = observationCreatesBreach ? prior.ConsecutiveDrift + 1 : 0;
        var newConsecutiveHolding = observationCreatesBreach ? 0 : prior.ConsecutiveHolding + 1;
        var newState = prior with
        {
            ConsecutiveDrift = newConsecutiveDrift,
            ConsecutiveHolding = newConsecutiveHolding,
            Window = window,
        };

        if (observationCreatesBreach)
        {
            // The drift run still advances while the breach is carried, so the returned count
            // shows how long it has lasted.
            if (prior.IsAlerting)
            {
                return new BudgetVerdict(
                    // The open breach is carried unchanged — its code does not move while
                    // the partner stays out of conformance.
                    newState with { OpenAlertCode = prior.OpenAlertCode },
                    Kind: null,
                    Code: null,
                    Detail: null,
                    newConsecutiveDrift);
            }

            // With a threshold of 3, the first two breaching observations return no action and the
            // third opens the alert.
            if (newConsecutiveDrift < _policy.ConsecutiveObservationsToAlert)
            {
                return new BudgetVerdict(newState, Kind: null, Code: null, Detail: null, newConsecutiveDrift);
            }

            return new BudgetVerdict(
                newState with { OpenAlertCode = code },
                HealthAlertKind.Opened,
                code,
                detail,
                newConsecutiveDrift);
        }

        // With no open alert, holding observations only lengthen the run and never produce a
        // verdict.
        var recovered = prior.IsAlerting
            && newConsecutiveHolding >= _policy.ConsecutiveObservationsToRecover;

        if (recovered)
        {
            // The CLOSING record names the code it closes so a reader who reached it
            // first can follow the chain back to the opening record.
            return new BudgetVerdict(
                newState with { OpenAlertCode = null },
                HealthAlertKind.Recovered,
                prior.OpenAlertCode,
                Detail: $"{newConsecutiveHolding} consecutive observations hold; the open alert is closed.",
                newConsecutiveHolding);
        }

        return new BudgetVerdict(
            newState with { OpenAlertCode = prior.OpenAlertCode },
            Kind: null,
            Code: null,
            Detail: null,
            newConsecutiveHolding);
    }

    private string? BudgetBreach(IReadOnlyList<RollingSample> window)
    {
        // Below the minimum sample count neither rolling budget can breach, so a single
        // unobservable first probe is not read as a 100% failure share.
        if (window.Count < _policy.MinimumSamplesForRatioBudgets)
        {
            return null;
        }

        var unobservableShare =
            (double)window.Count(sample => !sample.Observable) / window.Count;
        // The error budget is checked first and wins when both are exhausted. With 20 samples and
        // 5 unobservable the share is 0.25, which breaches a 0.25 ratio because the test is
        // inclusive.
        if (unobservableShare >= _policy.ErrorBudgetFailureRatio)
        {
            return "LOFT_HEALTH_ERROR_BUDGET_EXHAUSTED";
        }

        var latencyBreachedShare =
            (double)window.Count(sample => sample.LatencyBreached) / window.Count;
        return latencyBreachedShare >= _policy.LatencyBreachRatio
            ? "LOFT_HEALTH_LATENCY_BUDGET_EXHAUSTED"
            : null;
    }

    private static string BudgetDetail(string code, IReadOnlyList<RollingSample> window) =>
        code == "LOFT_HEALTH_ERROR_BUDGET_EXHAUSTED"
            ? $"{window.Count(sample => !sample.Observable)} of the last {window.Count} probes learned nothing."
            : $"{window.Count(sample => sample.LatencyBreached)} of the last {window.Count} probes "
            + "exceeded the commissioned latency budget.";

    /// <summary>
    /// Returns a new list, so the prior state's window is never mutated. Only the newest
    /// RollingWindowSize samples survive, and the oldest are dropped first.
    /// </summary>
    private List<RollingSample> Append(IReadOnlyList<RollingSample> window, RollingSample sample)
    {
        var next = new List<RollingSample>(window) { sample };
        if (next.Count > _policy.RollingWindowSize)
        {
            next.RemoveRange(0, next.Count - _policy.RollingWindowSize);
        }

        return next;
    }
}
