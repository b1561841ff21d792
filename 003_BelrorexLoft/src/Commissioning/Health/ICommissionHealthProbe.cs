using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// One probe's capability: which effect the commission already declares for THIS
/// base.
/// </summary>
public enum ProbeEffect
{
    /// <summary>Read-only or unauthenticated — the only effect a pass may execute.</summary>
    Read = 0,

    /// <summary>Consumes CapabilityStatement.rest[].operation[] itself — never executed.</summary>
    Mutating = 1
}

/// <summary>
/// One commissioned family's read probe. Free from the seam: remove every
/// probe and the pass observes nothing, and no signal argues a commission is broken.
/// </summary>
public interface ICommissionHealthProbe
{
    /// <summary>
    /// Matched against assertions through Claims; one probe per family id.
    /// </summary>
    string FamilyId { get; }

    /// <summary>
    /// The capability this probe already implements for a given base. A probe
    /// answering <see cref="ProbeEffect.Mutating"/> is never executed.
    /// </summary>
    ProbeEffect Effect { get; }

    /// <summary>
    /// Decides which commissioned assertions are handed to ObserveAsync for this family.
    /// </summary>
    bool Claims(CommissionedAssertion assertion);

    /// <summary>
    /// Observes every commissioned claim of <see cref="FamilyId"/>. Returns one
    /// observation per claim. A pass that could not speak must surface as
    /// <see cref="HealthObservationOutcome.NotObservable"/>, never as an exception.
    /// </summary>
    Task<IReadOnlyList<HealthObservation>> ObserveAsync(
        CommissionHealthProbeContext context,
        IReadOnlyList<CommissionedAssertion> assertions,
        CancellationToken ct = default);
}
