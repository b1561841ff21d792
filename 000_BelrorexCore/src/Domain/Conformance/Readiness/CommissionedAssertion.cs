namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// One assertion a commissioned artifact declares about its endpoint, with the status it
/// had when commissioning completed.
/// </summary>
public sealed record CommissionedAssertion
{
    /// <summary>The assertion's identifier in the artifact's declaration list.</summary>
    public required string AssertionId { get; init; }

    /// <summary>Which kind of assertion this is (for example <c>search</c>, <c>profile</c>, <c>security</c>).</summary>
    public required string Kind { get; init; }

    /// <summary>What the commissioner declared, for people.</summary>
    public required string Description { get; init; }

    /// <summary>How much the assertion matters.</summary>
    public required CommissionedAssertionSeverity Severity { get; init; }

    /// <summary>The status observed when commissioning completed.</summary>
    public required AssertionStatus LastStatus { get; init; }
}
