namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// The endpoint a commissioned assertion set was proven against.
/// </summary>
public sealed record CommissionedEndpointReference
{
    /// <summary>The endpoint's identifier.</summary>
    public required string EndpointId { get; init; }

    /// <summary>A human label for the endpoint.</summary>
    public required string Label { get; init; }

    /// <summary>The endpoint's base URL.</summary>
    public required string BaseUrl { get; init; }

    /// <summary>The environment the endpoint serves (for example <c>test</c> or <c>production</c>).</summary>
    public required string Environment { get; init; }

    /// <summary>The credential the endpoint requires; null when it is open.</summary>
    public CommissionedCredentialRequirement? Credential { get; init; }
}
