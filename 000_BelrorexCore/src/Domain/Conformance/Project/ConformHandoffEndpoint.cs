namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>One endpoint in a handoff, with the runs the source made against it.</summary>
public sealed record ConformHandoffEndpoint
{
    /// <summary>The FHIR base URL.</summary>
    public required string BaseUrl { get; init; }

    /// <summary>A display name.</summary>
    public string? Name { get; init; }

    /// <summary>The source's runs against this endpoint (counted on import, not imported).</summary>
    public IReadOnlyList<ConformProjectRun> Runs { get; init; } = [];
}
