namespace Belrorex.Core.Domain.Conformance;

/// <summary>A named set of FHIR endpoints to run conformance against, shared as a recipe.</summary>
public sealed record ConformEndpointSet
{
    public string? Name { get; init; }

    public List<ConformEndpointEntry>? Endpoints { get; init; }
}
