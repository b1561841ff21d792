namespace Belrorex.Core.Domain.Conformance;

/// <summary>One step of a streamed endpoint walk.</summary>
public abstract record ConformanceWalkEvent
{
    private ConformanceWalkEvent()
    {
    }

    /// <summary>One resource was probed.</summary>
    /// <param name="Value">The probe's report.</param>
    public sealed record Report(ConformanceReport Value) : ConformanceWalkEvent;

    /// <summary>A declared resource type was not driven.</summary>
    /// <param name="ResourceType">The type skipped.</param>
    public sealed record Skipped(string ResourceType) : ConformanceWalkEvent;

    /// <summary>The walk's last step: the totals.</summary>
    public sealed record Summary(
        int Declared,
        int Attempted,
        IReadOnlyList<string> SkippedResourceTypes,
        int TotalErrors,
        int TotalWarnings,
        int ResourcesPassed,
        int ResourcesFailed,
        bool Passed,
        IReadOnlyList<ResourceCensus> Census,
        IReadOnlyList<MustSupportElementEvidence> MustSupportEvidence,
        IReadOnlyList<NonMatchEntryTally> NonMatchEntries,
        IReadOnlyList<ConformanceFinding> Findings) : ConformanceWalkEvent;
}
