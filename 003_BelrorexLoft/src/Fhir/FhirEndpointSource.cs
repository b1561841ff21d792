/*
 * Polls one FHIR endpoint on a fixed interval and turns each round of checks into a batch of
 * ingested messages. A round runs the health check and records its response time, fetches resource
 * counts unless the endpoint was reported Unreachable, then asks the response-time monitor to
 * check for alerts. Each result becomes a JSON body plus a flat string metadata map, tagged with
 * the resolved interface id and the "fhir_api" source type. Errors in any stage are logged, and
 * the loop carries on with the next round.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Fhir;

/// <summary>
/// Thin ingestion adapter that produces <see cref="IngestedMessage"/> items
/// representing FHIR endpoint health check results and resource counts.
/// </summary>
public sealed class FhirEndpointSource : IMessageSource
{
    public string SourceType => "fhir_api";

    private readonly FhirEndpointOptions _options;
    private readonly IFhirEndpointHealthChecker _healthChecker;
    private readonly FhirResourceTracker _resourceTracker;
    private readonly FhirResponseTimeMonitor _responseTimeMonitor;
    private readonly ILogger<FhirEndpointSource> _logger;

    public FhirEndpointSource(
        FhirEndpointOptions options,
        IFhirEndpointHealthChecker healthChecker,
        FhirResourceTracker resourceTracker,
        FhirResponseTimeMonitor responseTimeMonitor,
        ILogger<FhirEndpointSource> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _healthChecker = healthChecker ?? throw new ArgumentNullException(nameof(healthChecker));
        _resourceTracker = resourceTracker ?? throw new ArgumentNullException(nameof(resourceTracker));
        _responseTimeMonitor = responseTimeMonitor ?? throw new ArgumentNullException(nameof(responseTimeMonitor));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The first round runs at once, with no initial delay. A whole round is collected before any
    /// of it is yielded, so a consumer receives each round's messages together. Cancellation during
    /// the wait between rounds breaks out of the loop, so enumeration ends normally instead of
    /// throwing.
    /// </summary>
    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync(
        [EnumeratorCancellation] CancellationToken ct)
    {
        _logger.LogInformation(
            "Starting FHIR endpoint monitoring for {Url} as {InterfaceId} every {Interval}s",
            _options.BaseUrl, _options.ResolvedInterfaceId, _options.CheckInterval.TotalSeconds);

        while (!ct.IsCancellationRequested)
        {
            var messages = await CollectMessagesAsync(ct);

            foreach (var msg in messages)
            {
                yield return msg;
            }

            try
            {
                await Task.Delay(_options.CheckInterval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Nothing is released here; the injected checker, tracker, monitor and logger are not disposed
    /// by this source.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The stages run in order and fail independently. If the health check throws a
    /// non-cancellation error, healthResult stays null and no health message is added, but counts
    /// are still attempted. Cancellation during the first two stages returns whatever was gathered
    /// so far. An OperationCanceledException from the alert check is not caught here, so it reaches
    /// the caller.
    /// </summary>
    private async Task<List<IngestedMessage>> CollectMessagesAsync(CancellationToken ct)
    {
        var messages = new List<IngestedMessage>();

        // 1. Health check
        FhirHealthCheckResult? healthResult = null;
        try
        {
            healthResult = await _healthChecker.CheckHealthAsync(_options, ct);

            // Record response time
            _responseTimeMonitor.RecordResponseTime(_options.BaseUrl, healthResult.ResponseTimeMs, 100);

            messages.Add(CreateHealthCheckMessage(healthResult));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return messages;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during FHIR health check for {Url}", _options.BaseUrl);
        }

        // 2. Resource counts (if endpoint is reachable)
        if (healthResult?.Status != FhirEndpointStatus.Unreachable)
        {
            try
            {
                var counts = await _resourceTracker.GetResourceCountsAsync(_options, ct);
                foreach (var count in counts)
                {
                    messages.Add(CreateResourceCountMessage(count));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return messages;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during FHIR resource count tracking for {Url}", _options.BaseUrl);
            }
        }

        // 3. Response time alert check
        try
        {
            // Runs after recording, so the alert check sees this round's response time. It
            // produces no message for the returned batch.
            await _responseTimeMonitor.CheckAndAlertAsync(_options.BaseUrl, _options, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Error during response time alert check for {Url}", _options.BaseUrl);
        }

        return messages;
    }

    /// <summary>
    /// Metadata carries the always-present keys, and adds fhir_version, tls_warning and
    /// error_message only when the result has them. response_time_ms is written without decimals,
    /// so a fractional 123.6 becomes "124". The JSON body keeps null fields such as fhir_version,
    /// because System.Text.Json writes nulls by default.
    /// </summary>
    private IngestedMessage CreateHealthCheckMessage(FhirHealthCheckResult result)
    {
        var metadata = new Dictionary<string, string>
        {
            ["fhir_endpoint"] = _options.BaseUrl,
            ["endpoint_status"] = result.Status.ToString(),
            ["response_time_ms"] = result.ResponseTimeMs.ToString("F0"),
            ["check_type"] = "health"
        };

        if (result.FhirVersion != null)
            metadata["fhir_version"] = result.FhirVersion;
        if (result.TlsCertificateWarning)
            metadata["tls_warning"] = "true";
        if (result.ErrorMessage != null)
            metadata["error_message"] = result.ErrorMessage;

        var content = JsonSerializer.Serialize(new
        {
            type = "fhir_health_check",
            endpoint = _options.BaseUrl,
            status = result.Status.ToString(),
            response_time_ms = result.ResponseTimeMs,
            fhir_version = result.FhirVersion,
            supported_resources = result.SupportedResources,
            timestamp = result.Timestamp
        });

        // ReceivedAt is the time the message is built. The check's own time is result.Timestamp,
        // inside the JSON body.
        return new IngestedMessage(
            InterfaceId: _options.ResolvedInterfaceId,
            RawContent: content,
            SourceType: SourceType,
            FilePath: null,
            ReceivedAt: DateTimeOffset.UtcNow,
            Metadata: metadata);
    }

    /// <summary>
    /// endpoint_status is the fixed "count_check" rather than a live status, so consumers should
    /// tell message kinds apart by check_type. anomaly_reason reaches the metadata only when
    /// IsAnomaly is true, although the JSON body always includes it.
    /// </summary>
    private IngestedMessage CreateResourceCountMessage(FhirResourceCount count)
    {
        var metadata = new Dictionary<string, string>
        {
            ["fhir_endpoint"] = count.EndpointUrl,
            ["endpoint_status"] = "count_check",
            ["resource_type"] = count.ResourceType,
            ["resource_count"] = count.Count.ToString(),
            ["check_type"] = "resource_count"
        };

        if (count.IsAnomaly)
        {
            metadata["anomaly"] = "true";
            if (count.AnomalyReason != null)
                metadata["anomaly_reason"] = count.AnomalyReason;
        }

        var content = JsonSerializer.Serialize(new
        {
            type = "fhir_resource_count",
            endpoint = count.EndpointUrl,
            resource_type = count.ResourceType,
            count = count.Count,
            is_anomaly = count.IsAnomaly,
            anomaly_reason = count.AnomalyReason,
            timestamp = count.Timestamp
        });

        return new IngestedMessage(
            InterfaceId: _options.ResolvedInterfaceId,
            RawContent: content,
            SourceType: SourceType,
            FilePath: null,
            ReceivedAt: DateTimeOffset.UtcNow,
            Metadata: metadata);
    }
}
