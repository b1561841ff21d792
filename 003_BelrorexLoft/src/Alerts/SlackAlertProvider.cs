using System.Net.Http.Json;
using System.Text;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Posts each alert to a Slack incoming webhook as a text message.
/// </summary>
public class SlackAlertProvider : IAlertProvider
{
    private readonly HttpClient _httpClient;
    private readonly string _webhookUrl;

    public string ProviderType => "slack";

    public bool SendsOffDevice => true;

    public SlackAlertProvider(HttpClient httpClient, string webhookUrl)
    {
        _httpClient = httpClient;
        _webhookUrl = webhookUrl;
    }

    public async Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        var text = new StringBuilder()
            .Append("*[Loft] ").Append(alert.Severity).Append("*: ").AppendLine(alert.Summary)
            .Append("Source: ").Append(alert.FilePath)
            .Append(" | Errors: ").Append(alert.ErrorCount)
            .Append(", Warnings: ").Append(alert.WarningCount)
            .Append(" | ").AppendLine(alert.Timestamp.ToString("O"));
        foreach (var detail in alert.Details)
            text.Append("• ").AppendLine(detail);

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(_webhookUrl, new { text = text.ToString() }, cancellationToken);
            if (!response.IsSuccessStatusCode)
                Console.Error.WriteLine($"[LOFT] Slack POST returned {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            Console.Error.WriteLine($"[LOFT] Slack POST failed: {ex.Message}");
        }
    }
}
