using System.Net.Http.Json;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Posts each alert to a Microsoft Teams incoming webhook as a MessageCard.
/// </summary>
public class TeamsAlertProvider : IAlertProvider
{
    private readonly HttpClient _httpClient;
    private readonly string _webhookUrl;

    public string ProviderType => "teams";

    public bool SendsOffDevice => true;

    public TeamsAlertProvider(HttpClient httpClient, string webhookUrl)
    {
        _httpClient = httpClient;
        _webhookUrl = webhookUrl;
    }

    public async Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        var card = new Dictionary<string, object?>
        {
            ["@type"] = "MessageCard",
            ["@context"] = "https://schema.org/extensions",
            ["summary"] = $"[Loft] {alert.Summary}",
            ["themeColor"] = alert.Severity switch
            {
                "Critical" or "Error" => "D32F2F",
                "Warning" => "F9A825",
                _ => "2E7D32"
            },
            ["title"] = $"[Loft] {alert.Severity}: {alert.Summary}",
            ["text"] = string.Join("<br/>", alert.Details.Prepend(
                $"Source: {alert.FilePath} | Errors: {alert.ErrorCount}, Warnings: {alert.WarningCount} | {alert.Timestamp:O}"))
        };

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(_webhookUrl, card, cancellationToken);
            if (!response.IsSuccessStatusCode)
                Console.Error.WriteLine($"[LOFT] Teams POST returned {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            Console.Error.WriteLine($"[LOFT] Teams POST failed: {ex.Message}");
        }
    }
}
