using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Bridge.Contracts;

/// <summary>One IG a conformance walk can run against, with whether it's installed locally. An
/// uninstalled IG can't be the walk target — the walk shells out to <c>belrorex conform</c>, which
/// refuses one that isn't installed — so the picker surfaces it disabled, with a nudge toward
/// installing it rather than leaving it silently absent from the list.</summary>
public record ConformIgDto
{
    /// <summary>The IG's own key, passed through to <c>belrorex conform</c>'s <c>--ig</c> flag as-is.</summary>
    public required string Key { get; init; }
    public required bool Installed { get; init; }
}

public record ConformMetadataResponse
{
    public required string Endpoint { get; init; }
    /// <summary>
    /// Every capability entry a conformance walk drives the pipeline against.
    /// </summary>
    public required IReadOnlyList<ConformCapabilityEntryDto> DeclaredEntries { get; init; }
}

public record ConformWalkFrameDto
{
    /// <summary>
    /// Report, SkippedResourceType and Summary are all optional, so a frame may carry any of them
    /// or none.
    /// </summary>
    public required string Type { get; init; }
    public ConformanceReport? Report { get; init; }
    public string? SkippedResourceType { get; init; }
    public ConformWalkSummaryDto? Summary { get; init; }
}

public record ConformWalkSummaryDto
{
    public required int Declared { get; init; }
    public required int Attempted { get; init; }
    public required IReadOnlyList<string> SkippedResourceTypes { get; init; }
    public required int TotalErrors { get; init; }
    public required int TotalWarnings { get; init; }
    public required int ResourcesPassed { get; init; }
    public required int ResourcesFailed { get; init; }
    /// <summary>
    /// Passed is supplied by the sender, not computed here from TotalErrors or ResourcesFailed, so
    /// nothing in this record ties it to those counts.
    /// </summary>
    public required bool Passed { get; init; }

    /// <summary>
    /// Per-concrete-target census rows, 1:1 with what this walk drove.
    /// </summary>
    public IReadOnlyList<ResourceCensus> Census { get; init; } = [];

    /// <summary>
    /// Like Census and NonMatchEntries, this defaults to an empty list, so a payload that omits it
    /// deserializes to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<MustSupportElementEvidence> MustSupportEvidence { get; init; } = [];

    /// <summary>
    /// This run's NonMatchOutcome rows grouped by entry.
    /// </summary>
    public IReadOnlyList<NonMatchEntryTally> NonMatchEntries { get; init; } = [];
}

public record ConformProjectSummaryDto
{
    public required string ProjectId { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// DateTimeOffset carries its own offset, so only the name, not the type, says these are UTC.
    /// </summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required DateTimeOffset UpdatedAtUtc { get; init; }
    /// <summary>Reference to the project's linked readiness pack; null until one is linked.</summary>
    public string? ReadinessPackRef { get; init; }
    /// <summary>Count only — the endpoint rows themselves stay project-service-internal.</summary>
    public required int EndpointCount { get; init; }
    public required int RunCount { get; init; }
    public required int OpenRuns { get; init; }
    public required int InterruptedRuns { get; init; }
    public ConformRunState? LastRunState { get; init; }
}

public record CreateConformProjectRequest
{
    /// <summary>
    /// Required only makes the property's presence mandatory when deserializing; an empty or
    /// whitespace name still passes.
    /// </summary>
    public required string Name { get; init; }
}
