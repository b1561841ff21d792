using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// A reference to one assertion in the commissioned envelope's declaration list,
/// cited as part of a drift reason.
/// </summary>
public sealed record DriftAssertionCitation
{
    /// <summary>Identifier of the assertion in the envelope's declaration list.</summary>
    public required string AssertionId { get; init; }

    /// <summary>Which kind of assertion this is.</summary>
    public required string Kind { get; init; }

    /// <summary>Human-readable description of what the commissioner declared.</summary>
    public required string Description { get; init; }

    /// <summary>Severity of the declaration.</summary>
    public required CommissionedAssertionSeverity Severity { get; init; }

    /// <summary>Status of the assertion when commissioning completed.</summary>
    public required AssertionStatus CommissionedStatus { get; init; }
}
