using System.Net.Http.Headers;
using Microsoft.Extensions.Options;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Posts the batch unchanged to <c>{Host}/batch/</c> of the telemetry upstream named by
/// <see cref="PostHogTelemetryOptions"/>, keeping the client's Content-Encoding so the upstream
/// decompresses it. Without an API key no upstream is configured and batches are dropped.
/// </summary>
public sealed class VinBatchEgress : IVinBatchEgress
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<PostHogTelemetryOptions> _options;
    private readonly ILogger<VinBatchEgress> _logger;

    public VinBatchEgress(
        IHttpClientFactory httpClientFactory,
        IOptions<PostHogTelemetryOptions> options,
        ILogger<VinBatchEgress> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<VinEgressDisposition> ForwardAsync(
        byte[] payload, string? contentEncoding, CancellationToken cancellationToken = default)
    {
        var options = _options.Value;
        if (string.IsNullOrWhiteSpace(options.ApiKey) || string.IsNullOrWhiteSpace(options.Host))
            return VinEgressDisposition.NotConfigured;
        if (payload.Length == 0)
            return VinEgressDisposition.EmptyPayload;

        var content = new ByteArrayContent(payload);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        if (contentEncoding is not null)
            content.Headers.ContentEncoding.Add(contentEncoding);

        try
        {
            var client = _httpClientFactory.CreateClient(nameof(VinBatchEgress));
            using var response = await client.PostAsync(options.Host.TrimEnd('/') + "/batch/", content, cancellationToken);
            if (response.IsSuccessStatusCode)
                return VinEgressDisposition.Forwarded;

            _logger.LogWarning("VIN batch refused upstream with {Status}", (int)response.StatusCode);
            return VinEgressDisposition.UpstreamError;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "VIN batch upstream unreachable");
            return VinEgressDisposition.UpstreamError;
        }
    }
}
