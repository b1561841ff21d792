using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Alert provider that sends events to PagerDuty's Events API v2.
/// Uses a dedup key hashed from the alert's file +
/// message type + subject so that repeated alerts for the same condition
/// share one incident and can be resolved together.
/// </summary>
public class PagerDutyAlertProvider : IAlertProvider
{
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;
    private readonly string _routingKey;

    public string ProviderType => "pagerduty";
    public bool SendsOffDevice => true;

    public PagerDutyAlertProvider(HttpClient httpClient, string routingKey)
    {
        _httpClient = httpClient;
        _routingKey = routingKey;
    }

    public async Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        var dedupKey = GenerateDedupKey(alert);
        // Matched case-insensitively. Only here does a "Resolved" alert become a resolve event;
        // any other severity triggers.
        var isResolve = string.Equals(alert.Severity, "Resolved", StringComparison.OrdinalIgnoreCase);
        var eventAction = isResolve ? "resolve" : "trigger";

        var pdSeverity = MapSeverity(alert.Severity);

        // A resolve event carries only the routing key, action and dedup key. It closes the
        // incident only if that key equals the key of the earlier trigger.
        object payload = isResolve
            ? new { routing_key = _routingKey, event_action = eventAction, dedup_key = dedupKey }
            : new
            {
                routing_key = _routingKey,
                event_action = eventAction,
                dedup_key = dedupKey,
                payload = new
                {
                    summary = $"[Loft] {alert.Summary}",
                    source = alert.FilePath,
                    severity = pdSeverity,
                    timestamp = alert.Timestamp.ToString("O"),
                    custom_details = new
                    {
                        error_count = alert.ErrorCount,
                        warning_count = alert.WarningCount,
                        message_type = alert.MessageType,
                        sending_application = alert.SendingApplication,
                        details = alert.Details
                    }
                }
            };

        // Null fields such as a missing sending application are left out of the JSON by the
        // ignore-when-null option.
        var content = new StringContent(
            JsonSerializer.Serialize(payload, _jsonOptions),
            Encoding.UTF8,
            "application/json");

        try
        {
            const string pagerDutyEndpoint = "https://events.pagerduty.com/v2/enqueue";
            var response = await _httpClient.PostAsync(
                pagerDutyEndpoint,
                content,
                cancellationToken);

            // A non-success status is only logged. The alert is not retried and no exception
            // reaches the caller.
            if (!response.IsSuccessStatusCode)
            {
                Console.Error.WriteLine($"[LOFT] PagerDuty POST returned {(int)response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            // Provider failure never crashes Loft
            Console.Error.WriteLine($"[LOFT] PagerDuty POST failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Generate a dedup key from the alert's file path, message type, and subject,
    /// as the first 32 lowercase hex characters of their SHA-256 hash.
    /// This ensures re-alerts for the same condition share a dedup key.
    /// </summary>
    internal static string GenerateDedupKey(LoftAlert alert)
    {
        // Summary is part of the key, so a resolve alert must repeat the trigger's file path,
        // message type and summary exactly to land on the same incident.
        var raw = $"{alert.FilePath}|{alert.MessageType}|{alert.Summary}";
        // 32 hex characters keep the first 16 of the 32 hash bytes.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..32].ToLowerInvariant();
    }

    /// <summary>
    /// Matching is case-sensitive: "critical" or "Resolved" both fall through to "info".
    /// </summary>
    internal static string MapSeverity(string loftSeverity) => loftSeverity switch
    {
        "Critical" => "critical",
        "Warning" => "warning",
        _ => "info"
    };
}
