namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// Whether a policy was judged to apply to the commissioned endpoint.
/// </summary>
public enum CommissionedApplicabilityDecision
{
    /// <summary>The policy applies, so its assertions are monitored.</summary>
    InScope,

    /// <summary>The policy was set out of scope at commissioning.</summary>
    OutOfScope
}
