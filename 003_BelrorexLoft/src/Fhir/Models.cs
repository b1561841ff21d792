namespace Belrorex.Loft.Fhir;

/// <summary>
/// Represents the SMART on FHIR authentication configuration.
/// </summary>
public record SmartConfiguration
{
    public required string ClientId { get; init; }
    public required string ClientSecret { get; init; }
    public required string TokenEndpoint { get; init; }
    /// <summary>
    /// Used when no scopes are given: a system-level read scope across all resource types.
    /// </summary>
    public IReadOnlyList<string> Scopes { get; init; } = ["system/*.read"];
}

/// <summary>
/// Result of a FHIR endpoint health check.
/// </summary>
public record FhirHealthCheckResult
{
    public required FhirEndpointStatus Status { get; init; }
    public required double ResponseTimeMs { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    public string? FhirVersion { get; init; }
    /// <summary>
    /// Empty rather than null when nothing is reported, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> SupportedResources { get; init; } = Array.Empty<string>();
    public DateTimeOffset? TlsCertificateExpiry { get; init; }
    public bool TlsCertificateWarning { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Resource count for a specific type from a FHIR endpoint.
/// </summary>
public record FhirResourceCount
{
    public required string EndpointUrl { get; init; }
    public required string ResourceType { get; init; }
    public required long Count { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    /// <summary>
    /// The tracker sets this together with AnomalyReason, and the reason stays null when the count
    /// is not flagged.
    /// </summary>
    public bool IsAnomaly { get; init; }
    public string? AnomalyReason { get; init; }
}

/// <summary>
/// Response time statistics for a FHIR endpoint.
/// </summary>
public record FhirResponseTimeStats
{
    public required string EndpointUrl { get; init; }
    public required double P50Ms { get; init; }
    public required double P95Ms { get; init; }
    public required double P99Ms { get; init; }
    public required int SampleCount { get; init; }
    public required DateTimeOffset ComputedAt { get; init; }
}
