namespace Belrorex.Core.Domain.Conformance;

/// <summary>
/// The outcome of walking one FHIR endpoint: every resource probe, plus what the walk found about
/// the endpoint as a whole. The scorecard and badge are computed from it.
/// </summary>
public sealed record EndpointConformanceReport
{
    /// <summary>The FHIR base URL walked.</summary>
    public required string Endpoint { get; init; }

    /// <summary>The IG the walk checked against.</summary>
    public string? Ig { get; init; }

    /// <summary>How many capability entries were in scope.</summary>
    public int Declared { get; init; }

    /// <summary>How many capability entries had at least one resource probed.</summary>
    public int Attempted { get; init; }

    /// <summary>One report per probed resource.</summary>
    public IReadOnlyList<ConformanceReport> Reports { get; init; } = [];

    /// <summary>Resource types declared but not driven (no profile of the IG to check against).</summary>
    public IReadOnlyList<string> SkippedResourceTypes { get; init; } = [];

    /// <summary>Endpoint-level findings (metadata unreadable, a required profile not declared).</summary>
    public IReadOnlyList<ConformanceFinding> Findings { get; init; } = [];

    /// <summary>Per-entry census rows.</summary>
    public IReadOnlyList<ResourceCensus> Census { get; init; } = [];

    /// <summary>How often each must-support element was seen.</summary>
    public IReadOnlyList<MustSupportElementEvidence> MustSupportEvidence { get; init; } = [];

    /// <summary>Non-match outcomes grouped by entry.</summary>
    public IReadOnlyList<NonMatchEntryTally> NonMatchEntries { get; init; } = [];

    /// <summary>True when no resource was probed at all.</summary>
    public bool HasNoCoverage => Reports.Count == 0;

    /// <summary>
    /// True when at least one resource was probed, every probe passed and nothing found about the
    /// endpoint is an error.
    /// </summary>
    public bool Passed => !HasNoCoverage
        && Reports.All(r => r.Passed)
        && Findings.All(f => f.Severity != ConformanceFindingSeverity.Error);
}
