using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.ModelManagement;

/// <summary>
/// Client of the Ollama HTTP API: <c>GET /api/tags</c>, <c>POST /api/pull</c> (streamed JSON progress lines)
/// and <c>POST /api/generate</c> to load a model.
/// </summary>
public sealed class OllamaModelPuller : IOllamaModelPuller
{
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;

    /// <param name="baseUrl">The runtime's address, e.g. <c>http://127.0.0.1:11434</c>.</param>
    public OllamaModelPuller(HttpClient httpClient, string baseUrl)
    {
        _httpClient = httpClient;
        _baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
    }

    /// <inheritdoc />
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(new Uri(_baseUri, "api/tags"), cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<string>>> ListPulledTagsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var text = await _httpClient.GetStringAsync(new Uri(_baseUri, "api/tags"), cancellationToken).ConfigureAwait(false);
            var tags = (JsonNode.Parse(text)?["models"] as JsonArray ?? [])
                .Select(model => model?["name"]?.GetValue<string>())
                .OfType<string>()
                .ToList();
            return Result<IReadOnlyList<string>>.Success(tags);
        }
        catch (HttpRequestException ex)
        {
            return Result<IReadOnlyList<string>>.Failure(Offline(ex));
        }
        catch (JsonException ex)
        {
            return Result<IReadOnlyList<string>>.Failure(Error.Create("ONDEVICE_BAD_RESPONSE", $"Ollama sent an invalid model list: {ex.Message}"));
        }
    }

    /// <inheritdoc />
    public async Task<Result> PullAsync(string tag, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, "api/pull"))
            {
                Content = Json(new JsonObject { ["name"] = tag, ["stream"] = true }),
            };
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Result.Failure(Error.Create("PULL_FAILED",
                    $"Ollama refused the pull of '{tag}': {(int)response.StatusCode} {await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)}".Trim()));

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string? status = null;
            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var node = JsonNode.Parse(line);
                if (node?["error"] is { } error)
                    return Result.Failure(Error.Create("PULL_FAILED", $"Ollama could not pull '{tag}': {error}"));
                status = node?["status"]?.GetValue<string>() ?? status;
                progress?.Report(new DownloadProgress
                {
                    Status = status ?? string.Empty,
                    CompletedBytes = node?["completed"]?.GetValue<long>() ?? 0,
                    TotalBytes = node?["total"]?.GetValue<long>() ?? 0,
                });
            }
            return status == "success"
                ? Result.Success()
                : Result.Failure(Error.Create("PULL_FAILED", $"The pull of '{tag}' ended before Ollama reported success."));
        }
        catch (HttpRequestException ex)
        {
            return Result.Failure(Offline(ex));
        }
        catch (JsonException ex)
        {
            return Result.Failure(Error.Create("PULL_FAILED", $"Ollama sent an invalid progress line: {ex.Message}"));
        }
    }

    /// <inheritdoc />
    public async Task<Result> LoadAsync(string tag, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.PostAsync(new Uri(_baseUri, "api/generate"),
                Json(new JsonObject { ["model"] = tag, ["prompt"] = string.Empty, ["stream"] = false }), cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? Result.Success()
                : Result.Failure(Error.Create("PULL_FAILED",
                    $"Ollama could not load '{tag}': {(int)response.StatusCode} {await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)}".Trim()));
        }
        catch (HttpRequestException ex)
        {
            return Result.Failure(Offline(ex));
        }
    }

    private static StringContent Json(JsonObject body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    private Error Offline(HttpRequestException ex) =>
        Error.Create("ONDEVICE_RUNTIME_OFFLINE", $"The Ollama runtime at {_baseUri} is not reachable: {ex.Message}");
}
