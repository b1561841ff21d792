namespace Belrorex.Bridge.Contracts;

using Belrorex.Core.Domain.Conformance.Project;

/// <summary>Deposit the local project as a portable handoff.</summary>
public record DepositConformHandoffRequest
{
    /// <summary>The depositing app identifier.</summary>
    public required string SourceApp { get; init; }

    /// <summary>Optional endpoints to include.</summary>
    public IReadOnlyList<ConformHandoffEndpoint> Endpoints { get; init; } =
        Array.Empty<ConformHandoffEndpoint>();

    /// <summary>Optional authored omissions; omissions are never silent.</summary>
    public IReadOnlyList<ConformHandoffOmission> Omissions { get; init; } =
        Array.Empty<ConformHandoffOmission>();
}

/// <summary>Import request for a portable handoff into the local project.</summary>
public record ImportConformHandoffRequest
{
    /// <summary>Project id to attach the handoff's conformance data to.</summary>
    public required string ProjectId { get; init; }
}

/// <summary>Additive import result.</summary>
public record ConformHandoffImportResponse
{
    /// <summary>Reconciled local project after import, including the source endpoints.</summary>
    public required ConformProject Project { get; init; }

    /// <summary>Endpoints added to the local project (ones that did not match any local base url).</summary>
    public IReadOnlyList<string> AddedEndpointIds { get; init; } =
        Array.Empty<string>();

    /// <summary>Source endpoints skipped because the local project already has one at the same base url.</summary>
    public IReadOnlyList<string> SkippedBaseUrls { get; init; } =
        Array.Empty<string>();

    /// <summary>ID 10 seam: runs contained in the handoff are counted, but ID 5 owns their durable store.</summary>
    public required int RunsNotImported { get; init; }

    /// <summary>
    /// Source omissions, preserved honestly: omitted slices are not silently lost after a round trip.
    /// </summary>
    public IReadOnlyList<ConformHandoffOmission> SourceOmissions { get; init; } =
        Array.Empty<ConformHandoffOmission>();
}
