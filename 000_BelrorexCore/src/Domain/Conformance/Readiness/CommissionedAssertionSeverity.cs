namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// How much a commissioned assertion matters operationally, lowest first, so the
/// highest of several severities is their maximum.
/// </summary>
public enum CommissionedAssertionSeverity
{
    /// <summary>A change here does not affect the commissioned meaning.</summary>
    NonMaterial,

    /// <summary>A change here matters to the commissioned meaning.</summary>
    Material,

    /// <summary>A change here needs attention.</summary>
    Warning,

    /// <summary>A change here breaks the integration.</summary>
    Critical
}
