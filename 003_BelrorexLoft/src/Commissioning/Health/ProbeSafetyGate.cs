using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// The mechanism behind monitoring's headline property: it observes the far
/// side and does not create state on it.
///
/// <para>A commissioned endpoint is either a system the integration is being
/// proven against or one that is live. A probe that writes as its check
/// cannot proceed against a live one, and the constraint lives here rather
/// than in any family's goodwill: the runner declines and names it before
/// anything is sent. A decline becomes a
/// <c>LOFT_COVERAGE_MUTATING_PROBE_REFUSED</c> limit, so the record shows
/// nothing was done rather than showing nothing.</para>
/// </summary>
public sealed class ProbeSafetyGate
{
    /// <summary>
    /// Environment tokens that mean a system is serving real traffic, so a
    /// mutating probe does not belong there. Kept closed and matched
    /// case-insensitively; anything unrecognized is not treated as production.
    /// </summary>
    private static readonly HashSet<string> ProductionTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "production", "prod", "live",
    };

    /// <summary>
    /// Whether the commissioned environment is one a mutating probe must
    /// never touch.
    /// </summary>
    /// <param name="endpoint">The endpoint's record, carrying its declared environment.</param>
    public static bool IsProduction(CommissionedEndpointReference endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Surrounding whitespace is ignored, so " Prod " matches. Only the three listed tokens
        // count as production.
        return ProductionTokens.Contains(endpoint.Environment.Trim());
    }

    /// <summary>
    /// Checks whether a probe may run against an endpoint.
    /// </summary>
    /// <param name="probe">The family's probe.</param>
    /// <param name="endpoint">The commissioned endpoint it would run against.</param>
    /// <returns>A clear admission, or a refusal with the limit it becomes.</returns>
    public ProbeAdmission Admit(ICommissionHealthProbe probe, CommissionedEndpointReference endpoint)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(endpoint);

        // Read-only probes are always admitted. A mutating probe is admitted only when the
        // environment is not one of the production tokens, so an unrecognized environment name
        // admits it.
        if (probe.Effect == ProbeEffect.Read || !IsProduction(endpoint))
        {
            return new ProbeAdmission(Permitted: true, Limit: null);
        }

        // The refusal is returned as a limit rather than thrown, so the runner can record that the
        // probe was declined.
        var limit = new LoftCoverageLimit(
            "LOFT_COVERAGE_MUTATING_PROBE_REFUSED",
            $"Family '{probe.FamilyId}' would write to endpoint '{endpoint.EndpointId}', "
            + $"which is commissioned as {endpoint.Environment}. Monitoring observes; it does not "
            + "create far-side state on a live system.");
        return new ProbeAdmission(Permitted: false, Limit: limit);
    }
}
