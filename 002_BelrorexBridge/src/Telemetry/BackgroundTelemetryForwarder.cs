using System.Net.Http.Json;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Drains the <see cref="TelemetrySink"/> ring buffer every few seconds and posts each batch as a JSON
/// array to the cloud endpoint (<c>Belrorex:Telemetry:CloudEndpoint</c>) or, without one, to the
/// customer loopback endpoint (<c>BELROREX_TELEMETRY_LOOPBACK_ENDPOINT</c>). A batch the endpoint
/// refuses is dropped (telemetry is best effort).
/// </summary>
public sealed class BackgroundTelemetryForwarder : BackgroundService
{
    /// <summary>Most events per request.</summary>
    public const int BatchSize = 100;

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    private readonly TelemetrySink _sink;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string? _endpoint;
    private readonly ILogger<BackgroundTelemetryForwarder> _logger;

    public BackgroundTelemetryForwarder(
        ITelemetrySink sink,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<BackgroundTelemetryForwarder> logger)
    {
        _sink = sink as TelemetrySink
                ?? throw new InvalidOperationException("The telemetry forwarder drains the TelemetrySink ring buffer; register ITelemetrySink as TelemetrySink.");
        _httpClientFactory = httpClientFactory;
        var cloud = configuration.GetValue<string>("Belrorex:Telemetry:CloudEndpoint")?.Trim();
        _endpoint = !string.IsNullOrWhiteSpace(cloud)
            ? cloud
            : Environment.GetEnvironmentVariable("BELROREX_TELEMETRY_LOOPBACK_ENDPOINT");
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (string.IsNullOrWhiteSpace(_endpoint))
            return;

        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            await FlushAsync(stoppingToken);
        }
    }

    /// <summary>Posts everything buffered now, in batches.</summary>
    internal async Task FlushAsync(CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient(nameof(BackgroundTelemetryForwarder));
        for (var batch = _sink.Drain(BatchSize); batch.Count > 0; batch = _sink.Drain(BatchSize))
        {
            var body = batch.Select(b => new
            {
                distinctId = b.DistinctId,
                @event = b.Event.Name,
                eventId = b.Event.EventId,
                occurredAt = b.Event.OccurredAt,
                workspaceId = b.Event.WorkspaceId,
                properties = b.Event.Properties?.ToDictionary(
                    p => p.Key,
                    p => p.Value.AsEnum ?? (object?)p.Value.AsNumber ?? p.Value.AsBool),
            });
            try
            {
                using var response = await client.PostAsJsonAsync(_endpoint, body, ct);
                if (!response.IsSuccessStatusCode)
                    _logger.LogWarning("Telemetry endpoint refused {Count} events with {Status}", batch.Count, (int)response.StatusCode);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Telemetry endpoint unreachable; {Count} events dropped", batch.Count);
            }
        }
    }
}
