namespace Belrorex.Loft.Fhir;

/// <summary>
/// Configuration options for FHIR endpoint monitoring.
/// </summary>
public record FhirEndpointOptions
{
    /// <summary>
    /// Base URL of the FHIR endpoint (e.g. https://fhir.example/r4).
    /// </summary>
    public required string BaseUrl { get; init; }

    /// <summary>
    /// Logical interface identifier for this endpoint.
    /// </summary>
    public string? InterfaceId { get; init; }

    /// <summary>
    /// How often to check endpoint health. Default 60 seconds.
    /// </summary>
    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Request timeout for health checks. Default 5 seconds.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Response time threshold for "degraded" status in ms. Default 3000ms.
    /// </summary>
    public int DegradedThresholdMs { get; init; } = 3000;

    /// <summary>
    /// Response time threshold for generating an alert in ms. Default 5000ms.
    /// </summary>
    public int AlertThresholdMs { get; init; } = 5000;

    /// <summary>
    /// FHIR resource types to track counts for. Defaults to common clinical resources.
    /// </summary>
    public IReadOnlyList<string> TrackedResourceTypes { get; init; } =
    [
        "Patient", "Encounter", "Observation", "MedicationRequest", "Condition"
    ];

    /// <summary>
    /// SMART on FHIR configuration for authenticated endpoints.
    /// </summary>
    public SmartConfiguration? SmartAuth { get; init; }

    /// <summary>
    /// Warn this many days before TLS certificate expiry. Default 30 days.
    /// </summary>
    public int TlsWarningDays { get; init; } = 30;

    /// <summary>
    /// Percentage change in resource count that triggers an anomaly alert. Default 50%.
    /// </summary>
    public double CountAnomalyThresholdPercent { get; init; } = 50.0;

    /// <summary>
    /// Rolling window size (number of checks) for response time monitoring. Default 100.
    /// </summary>
    public int ResponseTimeWindowSize { get; init; } = 100;

    /// <summary>
    /// Whether to enable validation. Default true.
    /// </summary>
    public bool EnableValidation { get; init; } = true;

    /// <summary>
    /// Resolved interface ID — uses explicit InterfaceId if set, otherwise derives from BaseUrl host.
    /// </summary>
    public string ResolvedInterfaceId => InterfaceId ?? $"fhir-{new Uri(BaseUrl).Host}";
}
