using System.Net.Http.Json;
using Belrorex.Loft.Collection;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Posts each alert as an event to an external observability platform, tagged with the
/// canonical identity (environment, service, host, interface) of the interface it concerns, so
/// the platform can correlate it with that interface's other signals. When a header name and a
/// key are given, the key is sent in that header.
/// </summary>
public class ExternalObservabilityAlertProvider : IAlertProvider
{
    private readonly HttpClient _httpClient;
    private readonly string _url;
    private readonly ICanonicalIdentityResolver _identityResolver;
    private readonly string? _apiKeyHeader;
    private readonly string? _apiKey;

    public string ProviderType => "observability";

    public bool SendsOffDevice => true;

    public ExternalObservabilityAlertProvider(
        HttpClient httpClient,
        string url,
        ICanonicalIdentityResolver identityResolver,
        string? apiKeyHeader = null,
        string? apiKey = null)
    {
        _httpClient = httpClient;
        _url = url;
        _identityResolver = identityResolver;
        _apiKeyHeader = apiKeyHeader;
        _apiKey = apiKey;
    }

    public async Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        var identity = _identityResolver.Resolve(new ObservationSubject(ObservationOrigin.InterfaceEvent, alert.InterfaceId));
        var payload = new
        {
            title = $"[Loft] {alert.Summary}",
            severity = alert.Severity,
            timestamp = alert.Timestamp.ToString("O"),
            alert_kind = alert.AlertKind,
            message_type = alert.MessageType,
            error_count = alert.ErrorCount,
            warning_count = alert.WarningCount,
            details = alert.Details,
            correlation_key = identity.CorrelationKey,
            tags = identity.ToTags()
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, _url) { Content = JsonContent.Create(payload) };
        if (!string.IsNullOrWhiteSpace(_apiKeyHeader) && !string.IsNullOrWhiteSpace(_apiKey))
            request.Headers.TryAddWithoutValidation(_apiKeyHeader, _apiKey);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                Console.Error.WriteLine($"[LOFT] Observability POST returned {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            Console.Error.WriteLine($"[LOFT] Observability POST failed: {ex.Message}");
        }
    }
}
