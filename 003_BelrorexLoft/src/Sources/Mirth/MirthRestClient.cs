using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Sources.Mirth;

/// <summary>
/// REST implementation of <see cref="IMirthClient"/> against Mirth Connect's <c>/api</c>.
/// Every request carries the CSRF header Mirth requires and the configured authentication; HTTP
/// failures come back as failed <see cref="Result{T}"/> values.
/// </summary>
public class MirthRestClient : IMirthClient
{
    private const string CsrfHeaderValue = "belrorex-loft";

    private readonly HttpClient _http;
    private readonly MirthClientOptions _options;
    private readonly ILogger<MirthRestClient> _logger;
    private readonly string _apiRoot;
    private MirthServerInfo? _cachedServerInfo;

    public MirthRestClient(HttpClient http, MirthClientOptions options, ILogger<MirthRestClient> logger)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _apiRoot = $"{_options.BaseUrl.Trim().TrimEnd('/')}/api/";
    }

    /// <inheritdoc />
    public async Task<Result<MirthServerInfo>> GetServerInfoAsync(CancellationToken cancellationToken = default)
    {
        // The version does not change while the server runs, so the first answer is kept.
        if (_cachedServerInfo is not null)
            return Result<MirthServerInfo>.Success(_cachedServerInfo);

        var raw = await SendAsync(HttpMethod.Get, "server/version", null, "text/plain", cancellationToken);
        if (raw.IsFailure)
            return Result<MirthServerInfo>.Failure(raw.Error);

        var text = raw.Value.Trim().Trim('"');
        if (!MirthVersion.TryParse(text, out var version))
        {
            return Result<MirthServerInfo>.Failure(
                Error.Create("MIRTH_VERSION_UNREADABLE", $"Mirth reported an unreadable version '{text}'."));
        }

        _cachedServerInfo = new MirthServerInfo { Version = version };
        return Result<MirthServerInfo>.Success(_cachedServerInfo);
    }

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<MirthChannel>>> GetChannelsAsync(CancellationToken cancellationToken = default) =>
        GetJsonAsync("channels", root => (IReadOnlyList<MirthChannel>)Items(root, "channel").Select(ParseChannel).ToList(),
            cancellationToken);

    /// <inheritdoc />
    public async Task<Result<MirthChannel>> GetChannelByIdAsync(string channelId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId))
            return Result<MirthChannel>.Failure(Error.Validation("channelId is required"));

        return await GetJsonAsync($"channels/{Uri.EscapeDataString(channelId)}",
            root => root.TryGetProperty("channel", out var channel) ? ParseChannel(channel) : ParseChannel(root),
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<MirthChannelGroup>>> GetChannelGroupsAsync(CancellationToken cancellationToken = default) =>
        GetJsonAsync("channelgroups", root => (IReadOnlyList<MirthChannelGroup>)Items(root, "channelGroup").Select(ParseGroup).ToList(),
            cancellationToken);

    /// <inheritdoc />
    public Task<Result<MirthChannelStats>> GetChannelStatsAsync(string channelId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId))
            return Task.FromResult(Result<MirthChannelStats>.Failure(Error.Validation("channelId is required")));

        return GetJsonAsync($"channels/{Uri.EscapeDataString(channelId)}/statistics", root =>
        {
            var stats = root.TryGetProperty("channelStatistics", out var inner) ? inner : root;
            return new MirthChannelStats
            {
                ChannelId = channelId,
                Received = ReadLong(stats, "received"),
                Filtered = ReadLong(stats, "filtered"),
                Sent = ReadLong(stats, "sent"),
                Errored = ReadLong(stats, "error"),
                Queued = ReadLong(stats, "queued"),
                StatsComputedAt = DateTimeOffset.UtcNow,
            };
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Result<MirthSendResult>> SendMessageAsync(
        string channelId,
        string rawMessage,
        MirthSendOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(channelId))
            return Result<MirthSendResult>.Failure(Error.Validation("channelId is required"));
        if (rawMessage is null)
            return Result<MirthSendResult>.Failure(Error.Validation("rawMessage is required"));

        var query = new List<string>();
        if (options?.SourceOnly == true)
        {
            // Metadata id 0 is the source connector, so this destination set names no destination.
            query.Add("destinationMetaDataId=0");
        }
        else if (options?.Destinations is { Count: > 0 } destinations)
        {
            // Mirth takes destination metadata ids; the names are looked up on the channel.
            var ids = await ResolveDestinationIdsAsync(channelId, destinations, cancellationToken);
            if (ids.IsFailure)
                return Result<MirthSendResult>.Failure(ids.Error);
            query.AddRange(ids.Value.Select(id => $"destinationMetaDataId={id}"));
        }

        foreach (var (key, value) in options?.SourceMap ?? new Dictionary<string, string>())
            query.Add($"sourceMapEntry={Uri.EscapeDataString($"{key}={value}")}");

        var path = $"channels/{Uri.EscapeDataString(channelId)}/messages"
                   + (query.Count == 0 ? string.Empty : "?" + string.Join("&", query));
        var sent = await SendAsync(HttpMethod.Post, path, rawMessage, "application/json", cancellationToken);
        if (sent.IsFailure)
            return Result<MirthSendResult>.Failure(sent.Error);

        return Result<MirthSendResult>.Success(new MirthSendResult
        {
            ChannelId = channelId,
            MessageId = ExtractMessageId(sent.Value),
        });
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<MirthEvent> StreamEventsAsync(
        string? channelId = null,
        DateTimeOffset? since = null,
        TimeSpan? pollInterval = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var interval = pollInterval ?? TimeSpan.FromSeconds(10);
        long lastEventId = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            var query = new List<string> { "limit=200" };
            if (lastEventId > 0)
                query.Add($"minEventId={lastEventId + 1}");
            else if (since.HasValue)
                query.Add($"startDate={Uri.EscapeDataString(since.Value.ToString("o"))}");

            IReadOnlyList<MirthEvent> batch = [];
            Result<IReadOnlyList<MirthEvent>> fetched;
            try
            {
                fetched = await GetJsonAsync($"events?{string.Join("&", query)}",
                    root => (IReadOnlyList<MirthEvent>)Items(root, "event").Select(e => ParseEvent(e, channelId)).ToList(),
                    cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            if (fetched.IsSuccess)
                batch = fetched.Value;
            else
                _logger.LogDebug("Mirth event poll failed: {Error}", fetched.Error.Message);

            // Events are ordered by id; the cursor moves with each one handed out.
            foreach (var ev in batch.OrderBy(e => e.EventId))
            {
                if (ev.EventId > lastEventId)
                    lastEventId = ev.EventId;
                if (channelId is null || string.Equals(ev.ChannelId, channelId, StringComparison.OrdinalIgnoreCase))
                    yield return ev;
            }

            try
            {
                await Task.Delay(interval, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }
        }
    }

    // ---------- HTTP plumbing ----------

    private async Task<Result<T>> GetJsonAsync<T>(string path, Func<JsonElement, T> parse, CancellationToken cancellationToken)
    {
        var raw = await SendAsync(HttpMethod.Get, path, null, "application/json", cancellationToken);
        if (raw.IsFailure)
            return Result<T>.Failure(raw.Error);

        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw.Value) ? "{}" : raw.Value);
            return Result<T>.Success(parse(doc.RootElement));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            _logger.LogWarning(ex, "Failed to parse Mirth response for {Path}", path);
            return Result<T>.Failure(Error.Create("MIRTH_RESPONSE_UNREADABLE", $"Failed to parse Mirth response for {path}: {ex.Message}"));
        }
    }

    private async Task<Result<string>> SendAsync(
        HttpMethod method, string path, string? body, string accept, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, _apiRoot + path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
        request.Headers.Add(MirthHeaders.CsrfBypass, CsrfHeaderValue);
        if (_options.Auth is MirthAuth.Basic basic)
        {
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{basic.Username}:{basic.Password}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
        }

        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, "text/plain");

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return Result<string>.Failure(Error.Create("MIRTH_AUTH_FAILED",
                    $"Mirth authentication failed ({(int)response.StatusCode}). Verify the credentials."));
            }

            if (!response.IsSuccessStatusCode)
            {
                return Result<string>.Failure(Error.Create("MIRTH_REQUEST_FAILED",
                    $"Mirth request failed: {(int)response.StatusCode} {response.ReasonPhrase}"));
            }

            return Result<string>.Success(await response.Content.ReadAsStringAsync(cancellationToken));
        }
        catch (HttpRequestException ex)
        {
            return Result<string>.Failure(Error.Create("MIRTH_REQUEST_FAILED", $"Mirth request failed: {ex.Message}"));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Result<string>.Failure(Error.Create("MIRTH_TIMEOUT", $"Mirth request to {path} timed out."));
        }
    }

    private async Task<Result<IReadOnlyList<int>>> ResolveDestinationIdsAsync(
        string channelId, IReadOnlyList<string> names, CancellationToken cancellationToken)
    {
        var lookup = await GetJsonAsync($"channels/{Uri.EscapeDataString(channelId)}", root =>
        {
            var channel = root.TryGetProperty("channel", out var inner) ? inner : root;
            var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (channel.TryGetProperty("destinationConnectors", out var connectors))
            {
                foreach (var connector in Items(connectors, "connector"))
                {
                    if (connector.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                        byName[name.GetString()!] = (int)ReadLong(connector, "metaDataId");
                }
            }

            return byName;
        }, cancellationToken);
        if (lookup.IsFailure)
            return Result<IReadOnlyList<int>>.Failure(lookup.Error);

        var ids = new List<int>();
        foreach (var name in names)
        {
            if (!lookup.Value.TryGetValue(name, out var id))
            {
                return Result<IReadOnlyList<int>>.Failure(Error.Create("MIRTH_DESTINATION_NOT_FOUND",
                    $"Channel {channelId} has no destination named '{name}'."));
            }

            ids.Add(id);
        }

        return Result<IReadOnlyList<int>>.Success(ids);
    }

    // ---------- Response parsing ----------

    /// <summary>
    /// Mirth wraps lists as <c>{"list": {"item": [...]}}</c>, with a single object in place of the
    /// array when there is one item; a bare array is also accepted.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root, string itemName)
    {
        var container = root;
        if (container.ValueKind == JsonValueKind.Object && container.TryGetProperty("list", out var list))
            container = list;
        if (container.ValueKind == JsonValueKind.Object && container.TryGetProperty(itemName, out var items))
            container = items;

        return container.ValueKind switch
        {
            JsonValueKind.Array => container.EnumerateArray().ToList(),
            JsonValueKind.Object when container.TryGetProperty("id", out _) => [container],
            _ => [],
        };
    }

    private static MirthChannel ParseChannel(JsonElement element) => new()
    {
        Id = ReadString(element, "id") ?? string.Empty,
        Name = ReadString(element, "name") ?? string.Empty,
        Description = ReadString(element, "description"),
        Revision = (int)ReadLong(element, "revision"),
    };

    private static MirthChannelGroup ParseGroup(JsonElement element)
    {
        var channelIds = new List<string>();
        if (element.TryGetProperty("channels", out var channels))
        {
            channelIds.AddRange(Items(channels, "channel")
                .Select(c => ReadString(c, "id"))
                .Where(id => !string.IsNullOrEmpty(id))
                .Select(id => id!));
        }

        return new MirthChannelGroup
        {
            Id = ReadString(element, "id") ?? string.Empty,
            Name = ReadString(element, "name") ?? string.Empty,
            // Multi-line descriptions are collapsed to one line.
            Description = (ReadString(element, "description") ?? string.Empty).ReplaceLineEndings(" "),
            ChannelIds = channelIds,
        };
    }

    private static MirthEvent ParseEvent(JsonElement element, string? channelContext)
    {
        var occurredAt = DateTimeOffset.UtcNow;
        if (element.TryGetProperty("eventTime", out var time) || element.TryGetProperty("dateTime", out time))
        {
            if (time.ValueKind == JsonValueKind.Object && time.TryGetProperty("time", out var epoch) && epoch.TryGetInt64(out var ms))
                occurredAt = DateTimeOffset.FromUnixTimeMilliseconds(ms);
            else if (time.ValueKind == JsonValueKind.Number && time.TryGetInt64(out var msNumber))
                occurredAt = DateTimeOffset.FromUnixTimeMilliseconds(msNumber);
            else if (time.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(time.GetString(), out var parsed))
                occurredAt = parsed;
        }

        return new MirthEvent
        {
            EventId = ReadLong(element, "id"),
            OccurredAt = occurredAt,
            // Mirth's levels are INFORMATION, WARNING and ERROR; anything else reads as information.
            Severity = ReadString(element, "level")?.ToUpperInvariant() switch
            {
                "ERROR" => MirthEventSeverity.Error,
                "WARNING" => MirthEventSeverity.Warning,
                _ => MirthEventSeverity.Information,
            },
            EventType = ReadString(element, "name") ?? string.Empty,
            Outcome = ReadString(element, "outcome") ?? string.Empty,
            Message = ReadString(element, "name") ?? string.Empty,
            ChannelId = ReadAttribute(element, "channel") ?? channelContext,
            UserName = ReadString(element, "userId"),
        };
    }

    /// <summary>Reads one entry of an event's <c>attributes</c> map (<c>{"entry":[{"string":[key, value]}]}</c>).</summary>
    private static string? ReadAttribute(JsonElement element, string key)
    {
        if (!element.TryGetProperty("attributes", out var attributes)
            || attributes.ValueKind != JsonValueKind.Object
            || !attributes.TryGetProperty("entry", out var entries))
            return null;

        foreach (var entry in entries.ValueKind == JsonValueKind.Array ? entries.EnumerateArray().ToList() : [entries])
        {
            if (entry.TryGetProperty("string", out var pair) && pair.ValueKind == JsonValueKind.Array && pair.GetArrayLength() == 2
                && string.Equals(pair[0].GetString(), key, StringComparison.OrdinalIgnoreCase))
                return pair[1].GetString();
        }

        return null;
    }

    private static long? ExtractMessageId(string body)
    {
        var text = body.Trim();
        if (text.Length == 0)
            return null;

        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("long", out var wrapped))
                root = wrapped;
            if (root.ValueKind == JsonValueKind.Number && root.TryGetInt64(out var id))
                return id;
            if (root.ValueKind == JsonValueKind.String && long.TryParse(root.GetString(), out var fromString))
                return fromString;
        }
        catch (JsonException)
        {
            // XML wrapper such as <long>42</long>: keep the digits.
            var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
            if (long.TryParse(digits, out var fromXml))
                return fromXml;
        }

        return null;
    }

    private static string? ReadString(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.ToString(),
                _ => null,
            }
            : null;

    private static long ReadLong(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value))
            return 0;

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt64(out var number) => number,
            JsonValueKind.String when long.TryParse(value.GetString(), out var parsed) => parsed,
            _ => 0,
        };
    }
}
