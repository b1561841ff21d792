namespace Belrorex.Core.Domain.Conformance;

/// <summary>The scope of an endpoint walk.</summary>
/// <param name="Endpoint">The FHIR base URL.</param>
/// <param name="BearerToken">The access token, or null.</param>
/// <param name="OnlyResources">Resource types to drive; null drives every declared type.</param>
/// <param name="IgKey">The IG to check against; null uses the default IG.</param>
public sealed record EndpointProbeRequest(
    string Endpoint,
    string? BearerToken,
    IReadOnlyList<string>? OnlyResources,
    string? IgKey);
