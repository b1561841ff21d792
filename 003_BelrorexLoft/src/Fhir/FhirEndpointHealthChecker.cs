/*
 * Probes a FHIR server by sending GET to its /metadata endpoint and turns the outcome into a
 * FhirHealthCheckResult, never throwing for network, HTTP or parse failures. A successful response
 * is parsed for the FHIR version and the resource types listed under rest[].resource[], and its
 * elapsed time is compared with the endpoint's threshold to choose Healthy or Degraded. TLS expiry
 * is read through reflection from the HttpClient's handler. This works only if that handler
 * exposes a ReportedTlsCertExpiry property. Every failure path maps to Unreachable with an error
 * message, while cancellation requested by the caller propagates.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Fhir;

/// <summary>
/// Monitors FHIR server health by polling the CapabilityStatement endpoint.
/// Records response time, availability, and TLS certificate status.
/// </summary>
public sealed class FhirEndpointHealthChecker : IFhirEndpointHealthChecker
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<FhirEndpointHealthChecker> _logger;

    public FhirEndpointHealthChecker(
        HttpClient httpClient,
        ILogger<FhirEndpointHealthChecker> logger)
    {
        // The injected HttpClient is shared across calls and is also inspected later by
        // CheckTlsCertificate to find its handler.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The stopwatch spans only the SendAsync call, so ResponseTimeMs excludes JSON parsing and the
    /// TLS lookup.
    /// </summary>
    public async Task<FhirHealthCheckResult> CheckHealthAsync(
        FhirEndpointOptions endpoint, CancellationToken ct = default)
    {
        var capabilityUrl = $"{endpoint.BaseUrl.TrimEnd('/')}/metadata";
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // The linked source fires on either the caller's token or the per-endpoint Timeout,
            // which lets the catch filters tell the two apart by checking ct afterwards.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(endpoint.Timeout);

            var request = new HttpRequestMessage(HttpMethod.Get, capabilityUrl);
            request.Headers.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/fhir+json"));

            var response = await _httpClient.SendAsync(request, timeoutCts.Token);
            stopwatch.Stop();

            var responseTimeMs = stopwatch.Elapsed.TotalMilliseconds;

            // Any non-2xx status counts as Unreachable, and the body is not parsed.
            if (!response.IsSuccessStatusCode)
            {
                return new FhirHealthCheckResult
                {
                    Status = FhirEndpointStatus.Unreachable,
                    ResponseTimeMs = responseTimeMs,
                    Timestamp = DateTimeOffset.UtcNow,
                    ErrorMessage = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}",
                };
            }

            var content = await response.Content.ReadAsStringAsync(ct);
            var (fhirVersion, supportedResources) = ParseCapabilityStatement(content);

            // Check TLS cert
            var (tlsExpiry, tlsWarning) = CheckTlsCertificate(endpoint);

            // The comparison is strict: with DegradedThresholdMs of 500, a 620 ms response is
            // Degraded while exactly 500 ms stays Healthy.
            var status = responseTimeMs > endpoint.DegradedThresholdMs
                ? FhirEndpointStatus.Degraded
                : FhirEndpointStatus.Healthy;

            _logger.LogInformation(
                "FHIR health check for {Url}: {Status}, {ResponseTime:F0}ms, FHIR {Version}, {ResourceCount} resources",
                endpoint.BaseUrl, status, responseTimeMs, fhirVersion, supportedResources.Count);

            return new FhirHealthCheckResult
            {
                Status = status,
                ResponseTimeMs = responseTimeMs,
                Timestamp = DateTimeOffset.UtcNow,
                FhirVersion = fhirVersion,
                SupportedResources = supportedResources,
                TlsCertificateExpiry = tlsExpiry,
                TlsCertificateWarning = tlsWarning,
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timeout
            stopwatch.Stop();
            // Reached when the linked token fired but the caller's did not, which means
            // endpoint.Timeout elapsed.
            _logger.LogWarning(
                "FHIR health check timed out for {Url} after {Timeout}ms",
                endpoint.BaseUrl, endpoint.Timeout.TotalMilliseconds);

            return new FhirHealthCheckResult
            {
                Status = FhirEndpointStatus.Unreachable,
                ResponseTimeMs = stopwatch.Elapsed.TotalMilliseconds,
                Timestamp = DateTimeOffset.UtcNow,
                ErrorMessage = $"Request timed out after {endpoint.Timeout.TotalMilliseconds}ms",
            };
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            // Exceptions reach this catch only when the earlier filter rejected them, that is,
            // when the caller's token is canceled and the inner exception is a TimeoutException.
            stopwatch.Stop();
            return new FhirHealthCheckResult
            {
                Status = FhirEndpointStatus.Unreachable,
                ResponseTimeMs = stopwatch.Elapsed.TotalMilliseconds,
                Timestamp = DateTimeOffset.UtcNow,
                ErrorMessage = "Connection timed out",
            };
        }
        catch (HttpRequestException ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "FHIR health check failed for {Url}", endpoint.BaseUrl);

            return new FhirHealthCheckResult
            {
                Status = FhirEndpointStatus.Unreachable,
                ResponseTimeMs = stopwatch.Elapsed.TotalMilliseconds,
                Timestamp = DateTimeOffset.UtcNow,
                ErrorMessage = ex.Message,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter keeps caller-requested cancellation from being turned into a result, so
            // it propagates to the caller.
            stopwatch.Stop();
            _logger.LogError(ex, "Unexpected error during FHIR health check for {Url}", endpoint.BaseUrl);

            return new FhirHealthCheckResult
            {
                Status = FhirEndpointStatus.Unreachable,
                ResponseTimeMs = stopwatch.Elapsed.TotalMilliseconds,
                Timestamp = DateTimeOffset.UtcNow,
                ErrorMessage = ex.Message,
            };
        }
    }

    /// <summary>
    /// Parses a FHIR CapabilityStatement JSON to extract the FHIR version and
    /// the list of supported resource types from rest[].resource[].type.
    /// </summary>
    private static (string? FhirVersion, List<string> SupportedResources) ParseCapabilityStatement(string json)
    {
        string? fhirVersion = null;
        var supportedResources = new List<string>();

        try
        {
            // Only JsonException is absorbed below. If fhirVersion or a type value is not a JSON
            // string, GetString throws InvalidOperationException, which escapes to
            // CheckHealthAsync's general catch and yields Unreachable.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Extract FHIR version
            if (root.TryGetProperty("fhirVersion", out var versionElement))
            {
                fhirVersion = versionElement.GetString();
            }

            // Extract supported resource types from rest[].resource[].type
            if (root.TryGetProperty("rest", out var restArray) && restArray.ValueKind == JsonValueKind.Array)
            {
                // Types from every rest entry are appended in document order without
                // de-duplication, so a type listed in two rest entries appears twice.
                foreach (var restEntry in restArray.EnumerateArray())
                {
                    if (restEntry.TryGetProperty("resource", out var resources) &&
                        resources.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var resource in resources.EnumerateArray())
                        {
                            if (resource.TryGetProperty("type", out var typeElement))
                            {
                                var resourceType = typeElement.GetString();
                                // Entries with a missing, null or empty type are skipped rather
                                // than added.
                                if (!string.IsNullOrEmpty(resourceType))
                                {
                                    supportedResources.Add(resourceType);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Non-JSON response or invalid JSON — return empty results
        }

        // On invalid JSON, any version already found is kept. An empty list is returned if parsing
        // fails before the resource types are reached.
        return (fhirVersion, supportedResources);
    }

    /// <summary>
    /// Attempts to extract TLS certificate expiry from the HttpClient's underlying handler.
    /// </summary>
    private (DateTimeOffset? Expiry, bool Warning) CheckTlsCertificate(FhirEndpointOptions endpoint)
    {
        // A null handler, a missing property, or a property value that is not a DateTimeOffset all
        // fall through to (null, false).
        var handler = GetInnerHandler(_httpClient);

        if (handler is not null)
        {
            // Use reflection to check for custom properties set by the handler
            var certExpiryProperty = handler.GetType().GetProperty("ReportedTlsCertExpiry");
            if (certExpiryProperty is not null)
            {
                var expiry = certExpiryProperty.GetValue(handler) as DateTimeOffset?;
                if (expiry.HasValue)
                {
                    // The value goes negative once the certificate has expired, so expired
                    // certificates also raise the warning. With TlsWarningDays of 30, an expiry
                    // 29.5 days away returns true.
                    var daysUntil = (expiry.Value - DateTimeOffset.UtcNow).TotalDays;
                    return (expiry.Value, daysUntil <= endpoint.TlsWarningDays);
                }
            }
        }

        return (null, false);
    }

    private static HttpMessageHandler? GetInnerHandler(HttpClient client)
    {
        // Use reflection to access the private _handler field on HttpMessageInvoker
        var handlerField = typeof(HttpMessageInvoker).GetField("_handler",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        // This returns the outermost handler given to the HttpClient, not a nested inner handler.
        // The result is null if the field cannot be found.
        return handlerField?.GetValue(client) as HttpMessageHandler;
    }
}
