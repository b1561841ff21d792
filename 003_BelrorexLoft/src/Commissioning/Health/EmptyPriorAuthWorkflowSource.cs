using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// The workflow source registered when nothing is plugged into a stage.
///
/// <para>A coverage endpoint holds only per-request outcomes, not a
/// synchronous query interface, so live per-stage health cannot be read from
/// the coverage directory. This source answers "not observable" for every
/// commissioning and every stage, which grades the prior-authorization
/// assertions <c>not-observable</c>. Per the health-signal discipline that is
/// the honest state of the capability today; it shows on the
/// commission-control surface rather than being a capability gap.</para>
/// </summary>
public sealed class EmptyPriorAuthWorkflowSource : IPriorAuthWorkflowSource
{
    /// <inheritdoc />
    public Task<IReadOnlyList<PriorAuthStageHealth>> GetStagesAsync(string commissionId, CancellationToken ct = default)
    {
        // An empty stage list makes the probe grade every assertion not-observable straight away,
        // without ever asking for a baseline.
        return Task.FromResult<IReadOnlyList<PriorAuthStageHealth>>(Array.Empty<PriorAuthStageHealth>());
    }

    /// <inheritdoc />
    public Task<PriorAuthBaseline?> GetBaselineAsync(string commissionId, CancellationToken ct = default)
    {
        // A null baseline means the decision stage is never compared for a denial-rate or
        // error-rate shift, so it can only grade holding or not-observable.
        return Task.FromResult<PriorAuthBaseline?>(null);
    }
}
