namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// What an endpoint's CapabilityStatement claims: FHIR version, software identity, the
/// resource types with their interactions and search parameters, and the security services.
/// </summary>
public sealed record CapabilityClaimsObservation
{
    /// <summary>The declared <c>fhirVersion</c>.</summary>
    public string? FhirVersion { get; init; }

    /// <summary>The declared <c>software.name</c>.</summary>
    public string? SoftwareName { get; init; }

    /// <summary>The declared <c>software.version</c>.</summary>
    public string? SoftwareVersion { get; init; }

    /// <summary>Each resource type the server's REST entry declares.</summary>
    public IReadOnlyList<CapabilityResourceClaim> Resources { get; init; } = Array.Empty<CapabilityResourceClaim>();

    /// <summary>The codes of the declared <c>rest.security.service</c> entries.</summary>
    public IReadOnlyList<string> SecurityServices { get; init; } = Array.Empty<string>();
}

/// <summary>One resource type a CapabilityStatement declares, with its interactions and search parameters.</summary>
public sealed record CapabilityResourceClaim
{
    /// <summary>The resource type, for example <c>Patient</c>.</summary>
    public required string ResourceType { get; init; }

    /// <summary>The declared interaction codes, for example <c>read</c>, <c>search-type</c>.</summary>
    public IReadOnlyList<string> Interactions { get; init; } = Array.Empty<string>();

    /// <summary>The declared search parameter names.</summary>
    public IReadOnlyList<string> SearchParameters { get; init; } = Array.Empty<string>();
}
