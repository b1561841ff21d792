using System.Text.Json;
using Belrorex.Core;

namespace Belrorex.Loft.Service;

/// <summary>
/// Asks the service's health endpoint on <c>http://127.0.0.1:{port}/health</c> and reads its JSON
/// (<c>status</c>, <c>version</c>, <c>uptime_seconds</c>, <c>listeners</c>).
/// </summary>
public sealed class HttpServiceHealthProbe : IServiceHealthProbe
{
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly HttpClient _http;

    public HttpServiceHealthProbe(HttpClient? httpClient = null)
    {
        _http = httpClient ?? SharedClient;
    }

    /// <inheritdoc />
    public async Task<Result<HealthSnapshot>> ProbeAsync(int port, CancellationToken cancellationToken)
    {
        string body;
        try
        {
            using var response = await _http.GetAsync($"http://127.0.0.1:{port}/health", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return Result<HealthSnapshot>.Failure(Error.Create("SERVICE_UNHEALTHY",
                    $"Health endpoint on port {port} answered {(int)response.StatusCode}."));
            }

            body = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return Result<HealthSnapshot>.Failure(Error.Create("SERVICE_UNREACHABLE",
                $"No health endpoint answered on port {port}: {ex.Message}"));
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return Result<HealthSnapshot>.Success(new HealthSnapshot(
                root.TryGetProperty("status", out var status) ? status.GetString() ?? "unknown" : "unknown",
                root.TryGetProperty("version", out var version) ? version.GetString() ?? string.Empty : string.Empty,
                root.TryGetProperty("uptime_seconds", out var uptime) && uptime.TryGetInt32(out var seconds) ? seconds : 0,
                root.TryGetProperty("listeners", out var listeners) && listeners.ValueKind == JsonValueKind.Array ? listeners.GetArrayLength() : 0));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return Result<HealthSnapshot>.Failure(Error.Create("SERVICE_HEALTH_UNREADABLE",
                $"The health endpoint on port {port} did not answer with health JSON: {ex.Message}"));
        }
    }
}
