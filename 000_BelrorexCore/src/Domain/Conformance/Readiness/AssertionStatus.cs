namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// What was observed of one assertion when the artifact was commissioned.
/// </summary>
public enum AssertionStatus
{
    /// <summary>The assertion was observed to hold.</summary>
    Passing,

    /// <summary>The assertion was observed not to hold.</summary>
    Failing,

    /// <summary>No test was run, so nothing was observed.</summary>
    NotTested,

    /// <summary>The far side offered nothing that could settle the assertion.</summary>
    NotObservable
}
