/*
 * Defines the JSON response shapes the Bridge HTTP endpoints return: health and version info,
 * error bodies, on-device model catalog and install state, preflight results, SLA overview and
 * violation reports, and cost guidance. All are immutable records, and most pin each wire name
 * with JsonPropertyName, so the JSON stays stable whatever naming policy the serializer uses. The
 * positional records emit camelCase names, while the SLA and cost records use snake_case, so
 * clients see both conventions. Endpoint handlers build these and hand them to the framework for
 * serialization; nothing here holds state or logic beyond the ErrorResponse factories.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Health check response.
/// </summary>
/// <param name="Status">Health status</param>
/// <param name="Timestamp">Check timestamp</param>
public sealed record HealthResponse(
    string Status,
    DateTime Timestamp);

/// <summary>
/// Version response.
/// </summary>
/// <param name="Name">Application name</param>
/// <param name="Version">Version string</param>
/// <param name="OptionalModules">Distributable modules built into this image</param>
/// <param name="CustomerAvailableModules">Product capabilities included/reportable in the local Bridge install</param>
/// <param name="FulfillmentModules">Modules/capabilities requiring separate fulfillment or customer-managed credentials</param>
public sealed record VersionResponse(
    string Name,
    string Version,
    [property: JsonPropertyName("optionalModules")] IReadOnlyList<string>? OptionalModules = null,
    [property: JsonPropertyName("customerAvailableModules")] IReadOnlyList<string>? CustomerAvailableModules = null,
    [property: JsonPropertyName("fulfillmentModules")] IReadOnlyList<string>? FulfillmentModules = null);

/// <summary>
/// Backward-compatible shape for Ion builds that expect the capabilities version field.
/// </summary>
public sealed record CapabilityVersionResponse(
    string Name,
    string Version,
    [property: JsonPropertyName("optionalCapabilities")] IReadOnlyList<string>? OptionalCapabilities = null,
    [property: JsonPropertyName("premiumCapabilities")] IReadOnlyList<string>? PremiumCapabilities = null);

/// <summary>
/// Standard error response for API errors.
/// </summary>
/// <param name="ErrorMessage">Human-readable error description</param>
/// <param name="Code">Machine-readable error code for clients</param>
public sealed record ErrorResponse(
    [property: JsonPropertyName("errorMessage")] string ErrorMessage,
    [property: JsonPropertyName("code")] string? Code = null)
{
    /// <summary>
    /// Each factory pairs the message with a fixed upper-case code, so clients can branch on Code
    /// instead of parsing text; calling the constructor directly leaves Code null.
    /// </summary>
    public static ErrorResponse Unauthorized(string message) =>
        new(message, "UNAUTHORIZED");
    public static ErrorResponse Forbidden(string message) =>
        new(message, "FORBIDDEN");
    /// <summary>
    /// The factories only choose the code string; the HTTP status that goes with it is set by
    /// whichever handler returns the body.
    /// </summary>
    public static ErrorResponse ValidationError(string message) =>
        new(message, "VALIDATION_ERROR");
    public static ErrorResponse NotFound(string message) =>
        new(message, "NOT_FOUND");
}

/// <summary>On-device model readiness for Field/Shore deployment profiles.</summary>
public sealed record OnDeviceModelResponse(
    [property: JsonPropertyName("provider")] string? Provider,
    [property: JsonPropertyName("activeModelId")] string? ActiveModelId,
    [property: JsonPropertyName("catalog")] IReadOnlyList<ModelCatalogEntryResponse> Catalog,
    [property: JsonPropertyName("installed")] IReadOnlyList<InstalledModelResponse> Installed);

/// <summary>
/// One downloadable model in the catalog. SizeBytes is a long, so sizes above the int limit of
/// about 2.1 GB fit, and Sha256 is nullable, so an entry may carry no checksum.
/// </summary>
public sealed record ModelCatalogEntryResponse(
    [property: JsonPropertyName("modelId")] string ModelId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
    [property: JsonPropertyName("license")] string License,
    [property: JsonPropertyName("recommendedDeviceClass")] string RecommendedDeviceClass,
    [property: JsonPropertyName("minimumRamMb")] int MinimumRamMb);

/// <summary>
/// A model already present on the device; IsActive flags whether this install is the one currently
/// in use.
/// </summary>
public sealed record InstalledModelResponse(
    [property: JsonPropertyName("modelId")] string ModelId,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("installedAt")] DateTime InstalledAt,
    [property: JsonPropertyName("isActive")] bool IsActive);

/// <summary>Admin self-check: hardware, model readiness, and credential presence.</summary>
public sealed record Tier2PreflightResponse(
    [property: JsonPropertyName("summary")] Tier2PreflightSummaryResponse Summary,
    [property: JsonPropertyName("components")] IReadOnlyList<Tier2ComponentResponse> Components,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);

/// <summary>
/// Counts and an overall Status string summarising the Components list; whoever builds the response
/// fills them, and nothing here checks them against each other or against the list length.
/// </summary>
public sealed record Tier2PreflightSummaryResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("requiredItems")] int RequiredItems,
    [property: JsonPropertyName("passed")] int Passed,
    [property: JsonPropertyName("warnings")] int Warnings,
    [property: JsonPropertyName("failures")] int Failures,
    [property: JsonPropertyName("cloudDisabled")] bool CloudDisabled);

/// <summary>
/// Status is a free string, not an enum, so its allowed values are set by the code that produces
/// the preflight.
/// </summary>
public sealed record Tier2ComponentResponse(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("message")] string Message);

/// <summary>SLA compliance overview for an organization.</summary>
public sealed record OrgSlaOverviewResponse
{
    /// <summary>
    /// These records use snake_case wire names, unlike the camelCase records above, and init-only
    /// properties so handlers fill them with object initializers.
    /// </summary>
    [JsonPropertyName("org_id")]
    public Guid OrgId { get; init; }

    [JsonPropertyName("interface_count")]
    public int InterfaceCount { get; init; }

    /// <summary>
    /// As the observability endpoint fills them, CompliantCount plus ViolatingCount always equals
    /// InterfaceCount.
    /// </summary>
    [JsonPropertyName("compliant_count")]
    public int CompliantCount { get; init; }

    [JsonPropertyName("violating_count")]
    public int ViolatingCount { get; init; }

    [JsonPropertyName("overall_uptime_percent")]
    public double OverallUptimePercent { get; init; }

    [JsonPropertyName("total_breaches")]
    public int TotalBreaches { get; init; }

    /// <summary>
    /// Holds only reports that were calculated successfully, so it can be shorter than
    /// InterfaceCount.
    /// </summary>
    [JsonPropertyName("interface_reports")]
    public IReadOnlyList<SlaReportResponse>? InterfaceReports { get; init; }
}

/// <summary>SLA violation history for an organization.</summary>
public sealed record OrgSlaViolationsResponse
{
    [JsonPropertyName("org_id")]
    public Guid OrgId { get; init; }

    [JsonPropertyName("total_violations")]
    public int TotalViolations { get; init; }

    /// <summary>
    /// The violations endpoint supplies this list sorted newest first across all interfaces.
    /// </summary>
    [JsonPropertyName("violations")]
    public IReadOnlyList<SlaViolationResponse>? Violations { get; init; }
}

/// <summary>Cost metrics: infrastructure cost guidance.</summary>
public sealed record CostMetricsResponse
{
    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("documentation")]
    public string? Documentation { get; init; }

    /// <summary>
    /// Maps a cost item name to a human-readable estimate string, not to a number.
    /// </summary>
    [JsonPropertyName("estimated_monthly")]
    public Dictionary<string, string>? EstimatedMonthly { get; init; }
}
