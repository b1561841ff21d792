using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Belrorex.Core.Application.Interfaces.Intelligence.Runtime;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.Runtime;

/// <summary>
/// The Ollama daemon at a base address (<c>Ollama:BaseUrl</c>, default <c>http://127.0.0.1:11434</c>),
/// seen through its HTTP API. This program does not start the daemon, so a running one is reported
/// as started by the system and is never killed: releasing it unloads its loaded models
/// (<c>GET /api/ps</c>, then <c>keep_alive: 0</c> for each), which frees their memory.
/// </summary>
public sealed class OllamaDaemonManager : IOllamaDaemonManager
{
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;

    public OllamaDaemonManager(HttpClient httpClient, string baseUrl)
    {
        _httpClient = httpClient;
        _baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
    }

    /// <inheritdoc />
    public async Task<AiDaemonStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var endpoint = _baseUri.ToString().TrimEnd('/');
        var version = await GetJsonAsync("api/version", cancellationToken).ConfigureAwait(false);
        if (version is not null)
        {
            return new AiDaemonStatus
            {
                State = AiDaemonState.Running,
                Version = version["version"]?.GetValue<string>(),
                Source = AiDaemonSource.System,
                Endpoint = endpoint,
            };
        }

        return InstalledOnPath()
            ? new AiDaemonStatus { State = AiDaemonState.Stopped, Source = AiDaemonSource.System, Endpoint = endpoint }
            : new AiDaemonStatus { State = AiDaemonState.NotInstalled, Endpoint = endpoint };
    }

    /// <inheritdoc />
    public async Task<bool> StopIfIdleAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await GetJsonAsync("api/ps", cancellationToken).ConfigureAwait(false);
        if (loaded?["models"] is not JsonArray models)
            return false;

        var released = false;
        foreach (var name in models.Select(model => model?["name"]?.GetValue<string>() ?? model?["model"]?.GetValue<string>()))
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;
            try
            {
                using var response = await _httpClient.PostAsJsonAsync(
                    new Uri(_baseUri, "api/generate"),
                    new { model = name, keep_alive = 0 },
                    cancellationToken).ConfigureAwait(false);
                released |= response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return released;
            }
        }

        return released;
    }

    /// <inheritdoc />
    public Task ReleaseAsync(CancellationToken cancellationToken = default) => StopIfIdleAsync(cancellationToken);

    private async Task<JsonNode?> GetJsonAsync(string path, CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            using var response = await _httpClient.GetAsync(new Uri(_baseUri, path), timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException ||
                                   (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null;
        }
    }

    private static bool InstalledOnPath()
    {
        var names = OperatingSystem.IsWindows() ? new[] { "ollama.exe" } : new[] { "ollama" };
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(directory => names.Any(name => File.Exists(Path.Combine(directory, name))));
    }
}
