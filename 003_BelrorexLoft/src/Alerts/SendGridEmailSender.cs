using System.Net.Http.Headers;
using System.Net.Http.Json;
using Belrorex.Core;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Sends e-mail through the SendGrid v3 mail/send API with the given API key.
/// </summary>
public class SendGridEmailSender : ILoftEmailSender
{
    /// <summary>The SendGrid v3 send endpoint.</summary>
    public const string Endpoint = "https://api.sendgrid.com/v3/mail/send";

    private readonly HttpClient _httpClient;
    private readonly string _apiKey;

    public SendGridEmailSender(HttpClient httpClient, string apiKey)
    {
        _httpClient = httpClient;
        _apiKey = apiKey;
    }

    public async Task<Result> SendAsync(LoftEmailMessage message, CancellationToken cancellationToken = default)
    {
        var payload = new Dictionary<string, object>
        {
            ["personalizations"] = new[] { new { to = message.To.Select(address => new { email = address }).ToArray() } },
            ["from"] = new { email = message.From },
            ["subject"] = message.Subject,
            ["content"] = new[] { new { type = "text/html", value = message.Html } }
        };
        if (message.Attachments is { Count: > 0 })
        {
            payload["attachments"] = message.Attachments.Select(a => new
            {
                content = Convert.ToBase64String(a.Content),
                type = a.ContentType,
                filename = a.FileName,
                disposition = "attachment"
            }).ToArray();
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = JsonContent.Create(payload) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode
                ? Result.Success()
                : Result.Failure($"SendGrid returned HTTP {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            return Result.Failure($"SendGrid request failed: {ex.Message}");
        }
    }
}
