namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// The SMART-on-FHIR configuration an endpoint publishes: where it was found and the
/// endpoints, capabilities and grant types it advertises.
/// </summary>
public sealed record SmartDiscoveryObservation
{
    /// <summary>False when no SMART configuration could be read.</summary>
    public required bool Discovered { get; init; }

    /// <summary>Where the configuration came from (the URL read), when discovered.</summary>
    public string? Source { get; init; }

    public string? AuthorizationEndpoint { get; init; }

    public string? TokenEndpoint { get; init; }

    public string? IntrospectionEndpoint { get; init; }

    /// <summary>The advertised SMART <c>capabilities</c>.</summary>
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();

    /// <summary>The advertised <c>grant_types_supported</c>.</summary>
    public IReadOnlyList<string> GrantTypesSupported { get; init; } = Array.Empty<string>();
}
