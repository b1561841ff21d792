namespace Belrorex.Core.Domain.Conformance;

/// <summary>
/// One resource probe: read <paramref name="ResourceType"/>/<paramref name="ResourceId"/> from
/// <paramref name="Endpoint"/> and check it against <paramref name="Profile"/>.
/// </summary>
/// <param name="Endpoint">The FHIR base URL.</param>
/// <param name="BearerToken">The access token sent as <c>Authorization: Bearer</c>, or null.</param>
/// <param name="ResourceType">The resource type, e.g. <c>Patient</c>.</param>
/// <param name="ResourceId">The logical id of the resource.</param>
/// <param name="Profile">The canonical URL of the profile to check against.</param>
public sealed record ConformanceRequest(
    string Endpoint,
    string? BearerToken,
    string ResourceType,
    string ResourceId,
    string Profile);
