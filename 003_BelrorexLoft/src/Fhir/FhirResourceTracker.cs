/*
 * Polls each tracked resource type at a FHIR endpoint with a _summary=count search and reads the
 * response's "total". It flags a count as anomalous when it has moved by at least a configured
 * percentage from the last count seen for the same endpoint and type. GetResourceCountsAsync
 * drives the loop and keeps last counts in a concurrent in-memory dictionary that persists across
 * calls. QueryResourceCountAsync builds each request, adds a bearer token when SMART auth is set
 * up, and returns null when no usable count comes back.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Fhir;

/// <summary>
/// Tracks resource counts from FHIR endpoints using _summary=count queries
/// and detects anomalies between successive counts.
/// </summary>
public sealed class FhirResourceTracker
{
    private readonly HttpClient _httpClient;
    private readonly ISmartTokenManager? _tokenManager;
    private readonly ILoftMetricsStore _metricsStore;
    private readonly ILogger<FhirResourceTracker> _logger;

    // In-memory cache of last known counts for anomaly detection
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _previousCounts = new();

    public FhirResourceTracker(
        HttpClient httpClient,
        ISmartTokenManager? tokenManager,
        ILoftMetricsStore metricsStore,
        ILogger<FhirResourceTracker> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // A null token manager is allowed and means requests go out without an Authorization
        // header.
        _tokenManager = tokenManager;
        _metricsStore = metricsStore ?? throw new ArgumentNullException(nameof(metricsStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Queries resource counts for each tracked resource type via _summary=count.
    /// </summary>
    public async Task<IReadOnlyList<FhirResourceCount>> GetResourceCountsAsync(
        FhirEndpointOptions options,
        CancellationToken ct = default)
    {
        var results = new List<FhirResourceCount>();

        foreach (var resourceType in options.TrackedResourceTypes)
        {
            try
            {
                var count = await QueryResourceCountAsync(options, resourceType, ct);
                // A null count produces no result and leaves the stored previous count unchanged.
                if (count is null) continue;

                // BaseUrl is used as given here, unlike the request URL, so the same server
                // written with and without a trailing slash is tracked under two keys.
                var snapshotKey = $"{options.BaseUrl}|{resourceType}";
                var isAnomaly = false;
                string? anomalyReason = null;

                // With no previous count or a previous count of zero, no comparison is made, so
                // the first poll never flags and division by zero is avoided.
                if (_previousCounts.TryGetValue(snapshotKey, out var previousCount) && previousCount > 0)
                {
                    // Example: previous 200, now 150 gives |−50| / 200 × 100 = 25%, which with a
                    // threshold of 20 is reported as "decreased by 25%".
                    var changePercent = Math.Abs((double)(count.Value - previousCount) / previousCount * 100);
                    if (changePercent >= options.CountAnomalyThresholdPercent)
                    {
                        isAnomaly = true;
                        var direction = count.Value < previousCount ? "decreased" : "increased";
                        anomalyReason = $"{resourceType} count {direction} by {changePercent:F0}% " +
                                        $"(from {previousCount} to {count.Value})";
                        _logger.LogWarning("Resource count anomaly: {Reason}", anomalyReason);
                    }
                }

                // The latest count is stored even when it is flagged, so the next poll compares
                // against it.
                _previousCounts[snapshotKey] = count.Value;

                results.Add(new FhirResourceCount
                {
                    EndpointUrl = options.BaseUrl,
                    ResourceType = resourceType,
                    Count = count.Value,
                    Timestamp = DateTimeOffset.UtcNow,
                    IsAnomaly = isAnomaly,
                    AnomalyReason = anomalyReason
                });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure for one type is logged and that type is skipped while the others
                // continue; the when filter lets cancellation propagate.
                _logger.LogError(ex,
                    "Failed to query resource count for {ResourceType} at {Url}",
                    resourceType, options.BaseUrl);
            }
        }

        return results;
    }

    private async Task<long?> QueryResourceCountAsync(
        FhirEndpointOptions options,
        string resourceType,
        CancellationToken ct)
    {
        // Trimming the trailing slash avoids a double slash before the resource type.
        var url = $"{options.BaseUrl.TrimEnd('/')}/{resourceType}?_summary=count";

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/fhir+json"));

        // Apply SMART auth if configured
        if (_tokenManager is not null && options.SmartAuth is not null)
        {
            var token = await _tokenManager.GetAccessTokenAsync(options.SmartAuth, ct);
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }

        var response = await _httpClient.SendAsync(request, ct);

        if (!response.IsSuccessStatusCode)
        {
            // Non-success statuses return null rather than throwing, so the caller just skips the
            // type.
            return null;
        }

        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = System.Text.Json.JsonDocument.Parse(json);

        if (doc.RootElement.TryGetProperty("total", out var totalProp))
        {
            // GetInt64 throws if "total" is not an integer; the caller's catch logs it.
            return totalProp.GetInt64();
        }

        return null;
    }
}
