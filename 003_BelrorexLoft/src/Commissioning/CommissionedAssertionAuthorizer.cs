/*
 * Authorize builds a new inventory on each call and does not change the commission. It first
 * collects commission-wide limits: a state other than Active, an expiry already passed, no
 * in-scope applicability decision, and a credential scheme with no bound credential. Each of these
 * sets one flag. It then walks the assertions. Those commissioned as not tested or not observable
 * get their own limit and are skipped. The rest are monitored only if no commission-wide limit was
 * found. Limits keep the order in which they were found, with commission-wide ones first.
 */
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning;

/// <summary>
/// Derives what a commissioning may authorize The Loft to monitor. The authorized set is
/// <c>commissioned minus not-tested minus not-observable minus out-of-scope</c>.
/// Every path that produces no baseline is removed and produces a coverage limit
/// naming it: nothing is lightened, so every removal lowers what is monitored.
/// </summary>
public sealed class CommissionedAssertionAuthorizer : ICommissionedAssertionAuthorizer
{
    /// <summary>
    /// asOfUtc is used only to test the artifact's expiry.
    /// </summary>
    public LoftCommissionInventory Authorize(LoftCommission commission, DateTimeOffset asOfUtc)
    {
        ArgumentNullException.ThrowIfNull(commission);

        var artifact = commission.Artifact;
        var limits = new List<LoftCoverageLimit>();
        // Once any commission-wide limit sets this, no assertion is added to Monitored.
        // Per-assertion limits are still recorded, so the list names every gap at once and not
        // just the first.
        var commissionLevel = false;

        if (commission.State != LoftCommissionState.Active)
        {
            commissionLevel = true;
            limits.Add(new LoftCoverageLimit(
                "LOFT_COVERAGE_COMMISSION_NOT_ACTIVE",
                $"The commissioning is {commission.State.ToString().ToLowerInvariant()}" +
                    (commission.StateReason is { Length: > 0 } reason ? $": {reason}." : "."),
                AssertionId: null));
        }

        // The comparison is strict, so a clock reading equal to ExpiresAtUtc still counts as
        // unexpired. A null expiry never triggers this limit.
        if (artifact.ExpiresAtUtc is { } expiresAt && asOfUtc > expiresAt)
        {
            commissionLevel = true;
            limits.Add(new LoftCoverageLimit(
                "LOFT_COVERAGE_COMMISSION_EXPIRED",
                $"The commissioning expired at {expiresAt:O}; the clock read {asOfUtc:O}.",
                AssertionId: null));
        }

        // An empty Applicability list also triggers this limit, and its message then reads "All 0
        // applicability decisions".
        if (!artifact.Applicability.Any(decision => decision.Decision ==
                CommissionedApplicabilityDecision.InScope))
        {
            commissionLevel = true;
            limits.Add(new LoftCoverageLimit(
                "LOFT_COVERAGE_NO_IN_SCOPE_APPLICABILITY",
                $"All {artifact.Applicability.Count} applicability decisions are out of scope.",
                AssertionId: null));
        }

        // Authentication required without a bound credential is an incomplete commission,
        // so The Loft names the gap.
        var scheme = artifact.Endpoint.Credential?.Scheme ?? CommissionedCredentialScheme.None;
        // A missing endpoint credential is read as scheme None, so it never requires a bound
        // credential.
        if (scheme != CommissionedCredentialScheme.None && commission.Credential is null)
        {
            commissionLevel = true;
            limits.Add(new LoftCoverageLimit(
                "LOFT_COVERAGE_CREDENTIAL_UNBOUND",
                $"Endpoint '{artifact.Endpoint.EndpointId}' authenticates with {scheme} " +
                    "and no local credential reference is bound.",
                AssertionId: null));
        }

        var monitored = new List<CommissionedAssertion>();
        foreach (var assertion in artifact.Assertions)
        {
            if (assertion.LastStatus is AssertionStatus.NotTested or AssertionStatus.NotObservable)
            {
                limits.Add(new LoftCoverageLimit(
                    "LOFT_COVERAGE_NO_COMMISSIONED_BASELINE",
                    $"Commissioned as {StatusProse(assertion.LastStatus)}, so there is no " +
                        "observed state to detect drift from.",
                    AssertionId: assertion.AssertionId));
                continue;
            }

            // Example: an active commission with three assertions, one not tested, monitors two.
            // The same commission with an unbound credential monitors none but still lists the
            // not-tested limit.
            if (!commissionLevel)
            {
                monitored.Add(assertion);
            }
        }

        // CommissionedAssertionCount counts every assertion, including skipped ones, so it can
        // exceed Monitored.Count. Decisions other than InScope or OutOfScope fall into neither
        // count.
        return new LoftCommissionInventory
        {
            CommissionId = commission.CommissionId,
            Monitored = monitored,
            Limits = limits,
            CommissionedAssertionCount = artifact.Assertions.Count,
            InScopePolicyCount = artifact.Applicability.Count(decision => decision.Decision ==
                CommissionedApplicabilityDecision.InScope),
            OutOfScopePolicyCount = artifact.Applicability.Count(decision => decision.Decision ==
                CommissionedApplicabilityDecision.OutOfScope),
            Schedule = artifact.Schedule,
        };
    }

    /// <summary>
    /// Any status other than the three named here maps to "passing". Authorize only ever passes
    /// NotTested or NotObservable.
    /// </summary>
    private static string StatusProse(AssertionStatus status) => status switch
    {
        AssertionStatus.NotTested => "not tested",
        AssertionStatus.NotObservable => "not observable",
        AssertionStatus.Failing => "failing",
        _ => "passing",
    };
}
