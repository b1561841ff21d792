namespace Belrorex.Loft.Flow;

/// <summary>What a quiet window is allowed to mean, declared by the operator or learned.</summary>
public enum FlowExpectation
{
    /// <summary>
    /// Not enough history yet. Never alert on Learning — otherwise a healthy
    /// interface would present as critical.
    /// </summary>
    Learning = 0,

    /// <summary>The flow is known to legitimately go quiet (e.g. overnight ADT, weekend analyzer).</summary>
    ExpectedQuiet = 1,

    /// <summary>The flow is expected to be continuous; silence is a defect.</summary>
    ExpectedActive = 2,

    /// <summary>A known quiet period (e.g. holiday) that should not raise a gap alert.</summary>
    HolidaySuppressed = 3
}
