namespace Belrorex.Core.Domain.Validation;

/// <summary>
/// The classes of clinical-sense faults a structurally valid message can still carry. The
/// numeric value is the class number of the rule id (<c>SEM-F01</c> …).
/// </summary>
public enum SemanticFaultClass
{
    /// <summary>A code that the named code system does not hold.</summary>
    UnknownCode = 1,

    /// <summary>A diagnosis that applies to one sex only, given for a patient of the other.</summary>
    SexCodeConflict = 2,

    /// <summary>A diagnosis that applies to an age band the patient is not in.</summary>
    AgeCodeConflict = 3,

    /// <summary>Events in an impossible order, e.g. discharge before admission or birth after the message.</summary>
    TemporalInconsistency = 4
}
