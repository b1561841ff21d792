namespace Belrorex.Core.Domain.Conformance;

/// <summary>The outcome of checking one resource against one profile.</summary>
public sealed record ConformanceReport
{
    /// <summary>The FHIR base URL the resource was read from.</summary>
    public required string Endpoint { get; init; }

    /// <summary>The resource type probed.</summary>
    public required string ResourceType { get; init; }

    /// <summary>The logical id probed; null when none could be read.</summary>
    public string? ResourceId { get; init; }

    /// <summary>The profile the caller asked for (or the capability entry declared).</summary>
    public string? ProfileRequested { get; init; }

    /// <summary>The canonical URL of the installed profile the resource was checked against;
    /// null when no installed IG holds the requested profile.</summary>
    public string? ProfileResolved { get; init; }

    /// <summary>Everything found, errors first.</summary>
    public IReadOnlyList<ConformanceFinding> Findings { get; init; } = [];

    /// <summary>The number of error findings.</summary>
    public int ErrorCount => Findings.Count(f => f.Severity == ConformanceFindingSeverity.Error);

    /// <summary>The number of warning findings.</summary>
    public int WarningCount => Findings.Count(f => f.Severity == ConformanceFindingSeverity.Warning);

    /// <summary>True when nothing found is an error.</summary>
    public bool Passed => ErrorCount == 0;
}
