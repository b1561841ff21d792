namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>One FHIR endpoint a conformance project tests.</summary>
public sealed record ConformProjectEndpoint
{
    /// <summary>The endpoint id, unique in the project.</summary>
    public required string EndpointId { get; init; }

    /// <summary>The FHIR base URL.</summary>
    public required string BaseUrl { get; init; }

    /// <summary>A display name.</summary>
    public string? Name { get; init; }

    /// <summary>The handoff the endpoint was imported from, if any.</summary>
    public string? SourceHandoffId { get; init; }
}
