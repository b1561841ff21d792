namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>The outcome counts of a closed run (the walk's totals).</summary>
public sealed record ConformRunSummary
{
    /// <summary>Error findings in total.</summary>
    public int TotalErrors { get; init; }

    /// <summary>Warning findings in total.</summary>
    public int TotalWarnings { get; init; }

    /// <summary>Resources that passed.</summary>
    public int ResourcesPassed { get; init; }

    /// <summary>Resources that failed.</summary>
    public int ResourcesFailed { get; init; }

    /// <summary>Whether the walk passed.</summary>
    public bool Passed { get; init; }
}
