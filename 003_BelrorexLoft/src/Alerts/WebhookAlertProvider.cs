using System.Net.Http.Json;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Posts each alert as JSON to a generic webhook URL. A failed POST is reported on standard
/// error and does not throw, like the other HTTP providers.
/// </summary>
public class WebhookAlertProvider : IAlertProvider
{
    private readonly HttpClient _httpClient;
    private readonly string _url;

    public string ProviderType => "webhook";

    public bool SendsOffDevice => true;

    public WebhookAlertProvider(HttpClient httpClient, string url)
    {
        _httpClient = httpClient;
        _url = url;
    }

    public async Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            source = "loft",
            severity = alert.Severity,
            summary = alert.Summary,
            file = alert.FilePath,
            timestamp = alert.Timestamp.ToString("O"),
            errorCount = alert.ErrorCount,
            warningCount = alert.WarningCount,
            messageType = alert.MessageType,
            sendingApplication = alert.SendingApplication,
            interfaceId = alert.InterfaceId,
            alertKind = alert.AlertKind,
            details = alert.Details
        };

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(_url, payload, cancellationToken);
            if (!response.IsSuccessStatusCode)
                Console.Error.WriteLine($"[LOFT] Webhook POST returned {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            Console.Error.WriteLine($"[LOFT] Webhook POST failed: {ex.Message}");
        }
    }
}
