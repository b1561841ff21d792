namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// One policy's applicability decision, as recorded in a commissioned assertion set.
/// </summary>
public sealed record CommissionedApplicability
{
    /// <summary>The policy the decision is about.</summary>
    public required string PolicyId { get; init; }

    /// <summary>Whether the policy applies.</summary>
    public required CommissionedApplicabilityDecision Decision { get; init; }

    /// <summary>Why it was decided so, when the commissioner said.</summary>
    public string? Rationale { get; init; }
}
