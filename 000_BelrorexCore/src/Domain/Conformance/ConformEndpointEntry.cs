namespace Belrorex.Core.Domain.Conformance;

/// <summary>One conformance target: the server, its environment, the IGs and resources to check.</summary>
public sealed record ConformEndpointEntry
{
    public required string Name { get; init; }

    /// <summary>The FHIR base URL.</summary>
    public required string Endpoint { get; init; }

    /// <summary>e.g. <c>sandbox</c> or <c>production</c>.</summary>
    public string Environment { get; init; } = string.Empty;

    /// <summary>The IGs to check against (a canonical or package id filter); empty for all.</summary>
    public string IgFilter { get; init; } = string.Empty;

    public List<string>? SelectedResources { get; init; }

    /// <summary>True when the run should fail a CI job on findings.</summary>
    public bool CiMode { get; init; }
}
