namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>The state of a conformance project run.</summary>
public enum ConformRunState
{
    /// <summary>Opened and not yet closed.</summary>
    Running,

    /// <summary>Closed: the endpoint conformed.</summary>
    Passed,

    /// <summary>Closed: the endpoint did not conform.</summary>
    Failed,

    /// <summary>Closed by the caller before it finished.</summary>
    Cancelled,

    /// <summary>Found still running at reconciliation (the process that ran it is gone).</summary>
    Interrupted,
}
