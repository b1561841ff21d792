using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// The <c>prior-auth-workflow</c> health family: every commissioned
/// prior-authorization assertion, graded against the live state of the
/// payer's coverage endpoint.
///
/// <para>There are no explicit transactions to observe. A payer's prior-auth
/// follow-up is call-center or portal interaction against a reference set
/// Belrorex never received
/// (<see cref="AttestedSourceCatalog.PriorAuthWorkflowSources"/>), so
/// monitoring observes the organic traffic the commissioning watches. With
/// none in view every prior-auth assertion grades <c>not-observable</c>;
/// that is shown, not removed, and it does not agree with the commissioning
/// (which may have synthesized its own request to watch a stage).</para>
///
/// <para>When a commissioning is watching, each assertion is graded on its
/// own stage: a stage that cannot be reached grades it
/// <c>not-observable</c>, and a stage holding a growing backlog grades it
/// against the <c>Pended</c> claim. The decision stage is additionally
/// checked against the commissioned baseline, because the moves that matter
/// commercially are a denial-rate or error-rate shift rather than an outage:
/// an orthogonal-code denial after an HCPCS retirement, or a uniform turnback
/// when a snapshot ages out. A shift reports
/// <c>unexpected-when-commissioned</c>; it is the same condition the delta
/// family reports as a regression, graded on its own terms because the
/// endpoint can be reachable and answering while its service has degraded.</para>
/// </summary>
public sealed class PriorAuthWorkflowHealthProbe : ICommissionHealthProbe
{
    /// <summary>The stable family identifier recorded on every observation.</summary>
    public const string Family = "prior-auth-workflow";

    /// <summary>
    /// Matched case-insensitively as prefixes. Any prefix added here must also be routed in
    /// StageFor, or its assertions fall through to the submission stage.
    /// </summary>
    private static readonly string[] AssertionPrefixes = { "pa-", "crd-", "dtr-", "pas-", "cdex-" };

    /// <summary>How many decided, or observed, requests a breakdown must hold
    /// before it is compared with the baseline. A single request moves a rate
    /// arbitrarily.</summary>
    private const int MinimumDecisionSample = 20;

    /// <summary>How far a denial or error rate must move from the commissioned
    /// baseline, as an absolute fraction, before the decision stage reports a
    /// shift.</summary>
    private const double DecisionShiftThreshold = 0.20;

    private readonly IPriorAuthWorkflowSource _workflow;

    /// <summary>Creates a probe over the workflow source.</summary>
    /// <param name="workflow">
    /// Live per-stage state. Registration passes
    /// <see cref="EmptyPriorAuthWorkflowSource"/> until an organic-traffic
    /// reader exists; that grades the assertions
    /// <c>not-observable</c>, which matches the commission-control surface and
    /// keeps the capability inventory honest.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="workflow"/> is null.</exception>
    public PriorAuthWorkflowHealthProbe(IPriorAuthWorkflowSource workflow)
    {
        _workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
    }

    /// <inheritdoc />
    public string FamilyId => Family;

    /// <inheritdoc />
    public ProbeEffect Effect => ProbeEffect.Read;

    /// <summary>
    /// Decides which assertions this family owns. StartsWith throws on a null id, so ids must be
    /// non-null.
    /// </summary>
    internal static bool OwnsAssertionId(string assertionId)
    {
        return AssertionPrefixes.Any(prefix =>
            assertionId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public bool Claims(CommissionedAssertion assertion)
    {
        ArgumentNullException.ThrowIfNull(assertion);
        return OwnsAssertionId(assertion.AssertionId);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<HealthObservation>> ObserveAsync(
        CommissionHealthProbeContext context,
        IReadOnlyList<CommissionedAssertion> assertions,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(assertions);

        var stages = await _workflow.GetStagesAsync(context.CommissionId, ct).ConfigureAwait(false);
        // With no stages in view, every assertion gets one not-observable result with zero
        // latency. The baseline is not fetched in this case.
        if (stages.Count == 0)
        {
            return assertions
                .Select(assertion => new HealthObservation(
                    AssertionId: assertion.AssertionId,
                    FamilyId: Family,
                    Outcome: HealthObservationOutcome.NotObservable,
                    Detail: "No prior-authorization traffic is in view for this commissioning, "
                             + "and monitoring does not submit authorization requests to create some.",
                    Latency: TimeSpan.Zero))
                .ToList();
        }

        var baseline = await _workflow.GetBaselineAsync(context.CommissionId, ct).ConfigureAwait(false);
        // ToDictionary throws on a duplicate key, so the source must return at most one entry per
        // stage.
        var byStage = stages.ToDictionary(stage => stage.Stage);

        return assertions
            .Select(assertion => Grade(assertion, byStage, baseline))
            .ToList();
    }

    /// <summary>
    /// Checks run in a fixed order: stage missing, then unreachable, then backlog, then decision
    /// shift, then holding. The first check that matches decides the outcome.
    /// </summary>
    private static HealthObservation Grade(
        CommissionedAssertion assertion,
        IReadOnlyDictionary<PriorAuthStage, PriorAuthStageHealth> stages,
        PriorAuthBaseline? baseline)
    {
        var stage = StageFor(assertion.AssertionId);
        // A stage the source did not report is not-observable, not failing. There is no latency to
        // quote, so it stays zero.
        if (!stages.TryGetValue(stage, out var observed))
        {
            return new HealthObservation(
                AssertionId: assertion.AssertionId,
                FamilyId: Family,
                Outcome: HealthObservationOutcome.NotObservable,
                Detail: $"The {Prose(stage)} stage is not in view for this commissioning.",
                Latency: TimeSpan.Zero);
        }

        // An unreachable stage keeps the source's median latency. It also quotes the status the
        // assertion had at commissioning so the two can be compared.
        if (!observed.Reachable)
        {
            return new HealthObservation(
                AssertionId: assertion.AssertionId,
                FamilyId: Family,
                Outcome: HealthObservationOutcome.NotObservable,
                Detail: $"The {Prose(stage)} stage could not be exercised; "
                         + $"it was {assertion.LastStatus.ToString().ToLowerInvariant()} at commissioning.",
                Latency: observed.MedianLatency,
                Code: "LOFT_HEALTH_WORKFLOW_STEP_UNAVAILABLE");
        }

        // A backlog takes precedence over a rate shift. A decision stage with any pended request
        // grades holding and is never checked against the baseline.
        if (observed.PendedCount > 0 && stage is PriorAuthStage.Decision or PriorAuthStage.Status)
        {
            return new HealthObservation(
                AssertionId: assertion.AssertionId,
                FamilyId: Family,
                Outcome: HealthObservationOutcome.Holding,
                Detail: $"{observed.PendedCount} of {observed.ObservedCount} requests are pended "
                         + $"at the {Prose(stage)} stage.",
                Latency: observed.MedianLatency,
                BacklogDepth: observed.PendedCount);
        }

        // Decision-breakdown shift, from post-adjudication data. Held back
        // until the sample is large enough that the rate means something: a
        // single request moves it arbitrarily. Only the decision stage
        // qualifies; a pended request stays pended (the gateway's pended
        // state), so quoting denial over a backlog would conflate the two.
        if (stage == PriorAuthStage.Decision && baseline is not null)
        {
            // Pended and errored requests are left out of the decided count. Example: 15 approved
            // + 5 denied = 20 decided, so the denial rate is 0.25. Against a 0.05 baseline the
            // move is 0.20, which meets the threshold (the comparison is >=), so it reports
            // drifted.
            var decided = observed.ApprovedCount + observed.DeniedCount;
            if (decided >= MinimumDecisionSample)
            {
                var denialRate = (double)observed.DeniedCount / decided;
                if (Math.Abs(denialRate - baseline.DenialRate) >= DecisionShiftThreshold)
                {
                    return new HealthObservation(
                        AssertionId: assertion.AssertionId,
                        FamilyId: Family,
                        Outcome: HealthObservationOutcome.Drifted,
                        Detail: $"The denial rate moved from {Percent(baseline.DenialRate)} at "
                                 + $"commissioning to {Percent(denialRate)} over {decided} decided "
                                 + "requests.",
                        Latency: observed.MedianLatency,
                        BacklogDepth: observed.PendedCount,
                        Code: "LOFT_HEALTH_PRIOR_AUTH_DECISION_SHIFT");
                }
            }

            // The error rate is taken over every observed request, not only decided ones. It is
            // checked only when the denial rate did not already report, and it uses the same code,
            // so the summary text tells the two apart.
            var observedCount = observed.ObservedCount;
            if (observedCount >= MinimumDecisionSample)
            {
                var errorRate = (double)observed.ErrorCount / observedCount;
                if (Math.Abs(errorRate - baseline.ErrorRate) >= DecisionShiftThreshold)
                {
                    return new HealthObservation(
                        AssertionId: assertion.AssertionId,
                        FamilyId: Family,
                        Outcome: HealthObservationOutcome.Drifted,
                        Detail: $"The error rate moved from {Percent(baseline.ErrorRate)} at "
                                 + $"commissioning to {Percent(errorRate)} over {observedCount} "
                                 + "requests.",
                        Latency: observed.MedianLatency,
                        BacklogDepth: observed.PendedCount,
                        Code: "LOFT_HEALTH_PRIOR_AUTH_DECISION_SHIFT");
                }
            }
        }

        return new HealthObservation(
            AssertionId: assertion.AssertionId,
            FamilyId: Family,
            Outcome: HealthObservationOutcome.Holding,
            Detail: $"The {Prose(stage)} stage is reachable over {observed.ObservedCount} "
                     + "observed requests.",
            Latency: observed.MedianLatency,
            BacklogDepth: observed.PendedCount);
    }

    /// <summary>
    /// Order matters. Prefix checks run before keyword checks, so "crd-denial" maps to discovery.
    /// "decision" and "denial" are checked before the status keywords, so an id containing both
    /// "pended" and "decision" maps to decision.
    /// </summary>
    internal static PriorAuthStage StageFor(string assertionId)
    {
        if (assertionId.StartsWith("crd-", StringComparison.OrdinalIgnoreCase))
        {
            return PriorAuthStage.Discovery;
        }

        if (assertionId.StartsWith("dtr-", StringComparison.OrdinalIgnoreCase)
            || assertionId.StartsWith("cdex-", StringComparison.OrdinalIgnoreCase))
        {
            return PriorAuthStage.Documentation;
        }

        if (assertionId.Contains("decision", StringComparison.OrdinalIgnoreCase)
            || assertionId.Contains("denial", StringComparison.OrdinalIgnoreCase))
        {
            return PriorAuthStage.Decision;
        }

        if (assertionId.Contains("inquire", StringComparison.OrdinalIgnoreCase)
            || assertionId.Contains("pended", StringComparison.OrdinalIgnoreCase)
            || assertionId.Contains("timeframe", StringComparison.OrdinalIgnoreCase))
        {
            return PriorAuthStage.Status;
        }

        return PriorAuthStage.Submission;
    }

    private static string Percent(double rate)
    {
        // Rounded to whole percent with the invariant culture, so summaries read the same on every
        // host. Example: 0.25 becomes "25%".
        return (rate * 100).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    private static string Prose(PriorAuthStage stage)
    {
        // The default arm covers Decision and any other value.
        return stage switch
        {
            PriorAuthStage.Discovery => "coverage-requirements discovery",
            PriorAuthStage.Documentation => "documentation",
            PriorAuthStage.Submission => "submission",
            PriorAuthStage.Status => "status inquiry",
            _ => "decision",
        };
    }
}
