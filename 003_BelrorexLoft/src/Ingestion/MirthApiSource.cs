/*
 * Polls a Mirth Connect REST endpoint for new messages, channel by channel, and hands each one out
 * as an IngestedMessage through an async stream that runs until cancelled. Each cycle of
 * StreamMessagesAsync works in three steps. ResolveTargetChannelsAsync picks the channels, either
 * the one fixed ChannelId or a filtered list discovered through IMirthClient and cached.
 * PollChannelAsync then fetches one page per channel with retries and backoff, and ParseMessages
 * turns the JSON into messages. The per-channel cursor in _lastMessageIdByChannel is shared state:
 * it is advanced while parsing, read when the next URL is built, and pruned when discovery drops a
 * channel.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Sources.Mirth;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Polls Mirth Connect's <c>message-api</c> by incremental cursor. Operates in
/// single-channel mode when <see cref="MirthApiSourceOptions.ChannelId"/> is set
/// (one cursor, one HTTP loop), or multi-channel mode when
/// <see cref="MirthApiSourceOptions.ChannelFilter"/> is set (channel discovery via
/// the configured <see cref="IMirthClient"/>, one cursor per channel, sequential
/// polling per cycle).
/// </summary>
public sealed class MirthApiSource : IMessageSource
{
    /// <summary>
    /// Sent as the X-Requested-With header value whenever no ApiKey is configured.
    /// </summary>
    private const string CsrfBypassValue = "belrorex-loft";

    private readonly MirthApiSourceOptions _options;
    private readonly HttpClient _httpClient;
    private readonly IMirthClient? _mirthClient;
    private readonly ILogger<MirthApiSource> _logger;
    /// <summary>
    /// Highest message id seen per channel, used to ask only for newer messages on the next poll. A
    /// channel with no entry starts from id 0, which means no lower bound.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastMessageIdByChannel = new();
    /// <summary>
    /// Time after which the channel list is discovered again. MinValue makes the first
    /// multi-channel cycle always run discovery.
    /// </summary>
    private DateTimeOffset _nextDiscoveryAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Last filtered discovery result. It is reused between discoveries and also when a discovery
    /// call fails.
    /// </summary>
    private IReadOnlyList<MirthChannel> _cachedChannels = Array.Empty<MirthChannel>();

    /// <inheritdoc />
    public string SourceType => "mirth_api";

    /// <summary>Single-channel constructor. Equivalent to omitting <paramref name="mirthClient"/>.</summary>
    public MirthApiSource(MirthApiSourceOptions options, HttpClient httpClient, ILogger<MirthApiSource> logger)
        : this(options, httpClient, mirthClient: null, logger)
    {
    }

    /// <summary>
    /// Full constructor. <paramref name="mirthClient"/> is required when
    /// <see cref="MirthApiSourceOptions.ChannelFilter"/> is set and ignored otherwise.
    /// </summary>
    public MirthApiSource(
        MirthApiSourceOptions options,
        HttpClient httpClient,
        IMirthClient? mirthClient,
        ILogger<MirthApiSource> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _mirthClient = mirthClient;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Runs last so that every field it reads, including _mirthClient, is already assigned.
        ValidateOptions();
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync([EnumeratorCancellation] CancellationToken ct)
    {
        LogStartup();

        while (!ct.IsCancellationRequested)
        {
            IReadOnlyList<string> targetChannels;
            try
            {
                // Discovery failures do not throw here; they fall back to the cache. Only
                // cancellation ends the stream at this point.
                targetChannels = await ResolveTargetChannelsAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                yield break;
            }

            foreach (var channelId in targetChannels)
            {
                // Checked between channels, so a cancel that arrives partway through a cycle skips
                // the remaining channels.
                if (ct.IsCancellationRequested) yield break;

                IReadOnlyList<IngestedMessage> batch;
                try
                {
                    batch = await PollChannelAsync(channelId, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    yield break;
                }
                catch (AuthenticationFailureException)
                {
                    // A 401 or 403 on any channel ends the whole stream, not just that channel,
                    // and no later cycles run.
                    yield break;
                }

                // A channel's batch is yielded only after its whole poll, including any retries,
                // has finished.
                foreach (var msg in batch) yield return msg;
            }

            try
            {
                // The wait runs after all channels are polled, so the time between cycles is the
                // poll time plus PollInterval.
                await Task.Delay(_options.PollInterval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                yield break;
            }
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private void ValidateOptions()
    {
        var hasChannelId = !string.IsNullOrWhiteSpace(_options.ChannelId);
        var hasChannelFilter = _options.ChannelFilter is not null;

        // Both set and neither set are rejected alike. A ChannelId that is only whitespace counts
        // as unset.
        if (hasChannelId == hasChannelFilter)
        {
            throw new ArgumentException(
                "MirthApiSourceOptions requires exactly one of ChannelId or ChannelFilter to be set.",
                nameof(_options));
        }

        // Multi-channel mode has no other way to learn channel ids, so discovery needs the client.
        if (hasChannelFilter && _mirthClient is null)
        {
            throw new ArgumentException(
                "MirthApiSourceOptions.ChannelFilter requires an IMirthClient for discovery.",
                nameof(_options));
        }
    }

    private void LogStartup()
    {
        // This uses the same IsNullOrWhiteSpace check as validation. Mode selection elsewhere
        // also uses it.
        if (!string.IsNullOrWhiteSpace(_options.ChannelId))
        {
            _logger.LogInformation(
                "Starting Mirth API polling for channel {ChannelId} at {BaseUrl} every {Interval}s",
                _options.ChannelId,
                _options.BaseUrl,
                _options.PollInterval.TotalSeconds);
        }
        else
        {
            _logger.LogInformation(
                "Starting Mirth API multi-channel polling at {BaseUrl} every {Interval}s (discovery every {DiscoveryInterval}s)",
                _options.BaseUrl,
                _options.PollInterval.TotalSeconds,
                _options.DiscoveryInterval.TotalSeconds);
        }
    }

    private async Task<IReadOnlyList<string>> ResolveTargetChannelsAsync(CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(_options.ChannelId))
        {
            // Single-channel mode never touches discovery state or the cache.
            return new[] { _options.ChannelId };
        }

        // While the cache is empty, discovery runs on every cycle, even before _nextDiscoveryAt.
        if (DateTimeOffset.UtcNow < _nextDiscoveryAt && _cachedChannels.Count > 0)
        {
            return _cachedChannels.Select(c => c.Id).ToArray();
        }

        var channelsResult = await _mirthClient!.GetChannelsAsync(ct);
        if (!channelsResult.IsSuccess)
        {
            _logger.LogWarning(
                "Mirth channel discovery failed: {Error}. Continuing with previously-discovered channels ({Count}).",
                channelsResult.Error.Message,
                _cachedChannels.Count);
            // _nextDiscoveryAt is left unchanged, so the next cycle tries discovery again. If
            // nothing was ever discovered, this returns an empty list and the cycle only waits.
            return _cachedChannels.Select(c => c.Id).ToArray();
        }

        var filtered = _options.ChannelFilter!.Apply(channelsResult.Value).ToList();
        _cachedChannels = filtered;
        // The timer is reset only after a successful discovery.
        _nextDiscoveryAt = DateTimeOffset.UtcNow + _options.DiscoveryInterval;

        _logger.LogInformation(
            "Mirth channel discovery: {Total} total, {Matched} match filter",
            channelsResult.Value.Count,
            filtered.Count);

        var stillPresent = new HashSet<string>(filtered.Select(c => c.Id));
        // Drops cursors for channels that no longer match. If such a channel later matches again,
        // its cursor restarts at 0 and polling begins with no minMessageId. ToList copies the keys
        // before removing any of them.
        foreach (var stale in _lastMessageIdByChannel.Keys.Where(id => !stillPresent.Contains(id)).ToList())
        {
            _lastMessageIdByChannel.TryRemove(stale, out _);
        }

        return filtered.Select(c => c.Id).ToArray();
    }

    private async Task<IReadOnlyList<IngestedMessage>> PollChannelAsync(string channelId, CancellationToken ct)
    {
        // The cursor is read once, so every retry in this call requests the same URL.
        var lastId = _lastMessageIdByChannel.GetValueOrDefault(channelId, 0L);
        var url = BuildPollUrl(channelId, lastId);
        var attempt = 1;

        // Attempts are numbered from 1. If MaxRetries is 0 or less, no request is sent and an
        // empty batch is returned.
        while (attempt <= _options.MaxRetries)
        {
            HttpResponseMessage? response = null;
            try
            {
                var request = CreateRequest(url);
                response = await _httpClient.SendAsync(request, ct);

                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                    or System.Net.HttpStatusCode.Forbidden)
                {
                    _logger.LogError(
                        "Authentication failed polling Mirth channel {ChannelId}: {StatusCode}. Stopping.",
                        channelId,
                        response.StatusCode);
                    // This type is caught only by StreamMessagesAsync, where it ends the stream.
                    // The catch blocks below do not handle it.
                    throw new AuthenticationFailureException();
                }

                if (IsTransientError(response.StatusCode))
                {
                    _logger.LogWarning(
                        "Transient error {StatusCode} polling Mirth channel {ChannelId}, attempt {Attempt}/{MaxRetries}",
                        (int)response.StatusCode,
                        channelId,
                        attempt,
                        _options.MaxRetries);

                    if (attempt < _options.MaxRetries)
                    {
                        // Backoff doubles from one second: attempt 1 waits 1s, attempt 2 waits 2s,
                        // attempt 3 waits 4s.
                        await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), ct);
                        // The continue skips the attempt++ at the bottom of the loop, so the
                        // counter is raised here instead. The finally block still disposes the
                        // response.
                        attempt++;
                        continue;
                    }

                    // After the last transient failure the batch is empty and the cursor is
                    // unchanged, so the next cycle asks for the same messages again.
                    return Array.Empty<IngestedMessage>();
                }

                // Any other non-success status, such as 404, throws HttpRequestException here,
                // which the catch below logs and retries like a network error.
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync(ct);
                return ParseMessages(channelId, json);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(
                    ex,
                    "HTTP error polling Mirth channel {ChannelId}, attempt {Attempt}/{MaxRetries}",
                    channelId,
                    attempt,
                    _options.MaxRetries);
                // The delay is skipped on the last attempt so the loop can exit at once. If ct is
                // cancelled during the delay, the OperationCanceledException goes up to
                // StreamMessagesAsync.
                if (attempt < _options.MaxRetries)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), ct);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(
                    ex,
                    "Timeout polling Mirth channel {ChannelId}, attempt {Attempt}/{MaxRetries}",
                    channelId,
                    attempt,
                    _options.MaxRetries);
                if (attempt < _options.MaxRetries)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), ct);
            }
            finally
            {
                response?.Dispose();
            }

            attempt++;
        }

        return Array.Empty<IngestedMessage>();
    }

    private string BuildPollUrl(string channelId, long lastMessageId)
    {
        var baseUrl = _options.BaseUrl.TrimEnd('/');
        // Each request asks for at most 100 messages starting at offset 0. Larger backlogs are
        // worked through across cycles as the cursor moves up.
        var url = $"{baseUrl}/api/channels/{channelId}/messages?includeContent=true&offset=0&limit=100";

        // With no cursor yet (0), no lower bound is sent.
        if (lastMessageId > 0)
        {
            // The bound is one above the last id seen, so that message is not fetched again. A
            // last id of 41 sends minMessageId=42.
            url += $"&minMessageId={lastMessageId + 1}";
        }

        return url;
    }

    private HttpRequestMessage CreateRequest(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The configured ApiKey is sent in this header when present; otherwise the constant is
        // sent.
        request.Headers.Add("X-Requested-With", string.IsNullOrEmpty(_options.ApiKey) ? CsrfBypassValue : _options.ApiKey);

        // Basic credentials are added only when both username and password are non-empty.
        // Otherwise the request goes out with no Authorization header.
        if (!string.IsNullOrEmpty(_options.Username) && !string.IsNullOrEmpty(_options.Password))
        {
            var credentials = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{_options.Username}:{_options.Password}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
        }

        return request;
    }

    private List<IngestedMessage> ParseMessages(string channelId, string json)
    {
        var messages = new List<IngestedMessage>();

        try
        {
            // If parsing the body fails, the JsonException handler below logs it and an empty list
            // is returned.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            foreach (var messageElement in EnumerateMessageElements(root))
            {
                try
                {
                    // A null result means the message had no id, no connector messages or no
                    // content, and it is skipped without a log entry.
                    var message = ParseSingleMessage(channelId, messageElement);
                    if (message is not null)
                    {
                        messages.Add(message);
                    }
                }
                catch (Exception ex)
                {
                    // One bad message is logged and skipped, and the rest of the page is still
                    // read. A messageId that is not a number fails here.
                    _logger.LogWarning(ex, "Failed to parse individual Mirth message in channel {ChannelId}", channelId);
                }
            }
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to parse Mirth API JSON response for channel {ChannelId}", channelId);
        }

        return messages;
    }

    private static IEnumerable<JsonElement> EnumerateMessageElements(JsonElement root)
    {
        // Accepts a body of the form {"list":{"message":...}}, where message is either an array or
        // a single object.
        if (root.TryGetProperty("list", out var list)
            && list.ValueKind == JsonValueKind.Object
            && list.TryGetProperty("message", out var messageData))
        {
            if (messageData.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in messageData.EnumerateArray())
                    yield return element;
            }
            else if (messageData.ValueKind == JsonValueKind.Object)
            {
                // A page holding a single message arrives as an object rather than a one-item
                // array.
                yield return messageData;
            }
        }
        else if (root.TryGetProperty("messages", out var messagesArray)
            && messagesArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in messagesArray.EnumerateArray())
                yield return element;
        }
    }

    private IngestedMessage? ParseSingleMessage(string channelId, JsonElement messageElement)
    {
        if (!messageElement.TryGetProperty("messageId", out var messageIdElement))
            return null;

        var messageId = messageIdElement.GetInt64();

        if (!messageElement.TryGetProperty("connectorMessages", out var connectorMessages))
            return null;

        // Content is looked up before the cursor is touched, so a message without content does not
        // advance the cursor.
        var content = ExtractSourceContent(connectorMessages);
        if (string.IsNullOrEmpty(content))
            return null;

        // Math.Max keeps the cursor from moving backward if a page lists ids out of order.
        _lastMessageIdByChannel.AddOrUpdate(
            channelId,
            messageId,
            (_, existing) => Math.Max(existing, messageId));

        // In multi-channel mode the channel id is appended so each channel gets its own interface
        // id: a ResolvedInterfaceId of "adt" and channel "c1" give "adt-c1".
        var interfaceId = !string.IsNullOrWhiteSpace(_options.ChannelId)
            ? _options.ResolvedInterfaceId
            : $"{_options.ResolvedInterfaceId}-{channelId}";

        var metadata = new Dictionary<string, string>
        {
            ["mirth_message_id"] = messageId.ToString(),
            ["channel_id"] = channelId,
            ["mirth_url"] = _options.BaseUrl.TrimEnd('/'),
        };

        return new IngestedMessage(
            InterfaceId: interfaceId,
            RawContent: content,
            SourceType: SourceType,
            FilePath: null,
            ReceivedAt: DateTimeOffset.UtcNow,
            Metadata: metadata);
    }

    private static string? ExtractSourceContent(JsonElement connectorMessages)
    {
        // Handles connector messages given as {"entry":[...]} items, each with an "int" connector
        // number and a "connectorMessage".
        if (connectorMessages.TryGetProperty("entry", out var entries)
            && entries.ValueKind == JsonValueKind.Array)
        {
            string? firstContent = null;

            foreach (var entry in entries.EnumerateArray())
            {
                if (!entry.TryGetProperty("connectorMessage", out var connectorMessage))
                    continue;

                var content = ConnectorContent(connectorMessage);
                if (string.IsNullOrEmpty(content))
                    continue;

                if (entry.TryGetProperty("int", out var connectorId)
                    && connectorId.ValueKind == JsonValueKind.Number
                    && connectorId.GetInt32() == 0)
                {
                    // The entry for connector 0 wins as soon as it is found, even if other entries
                    // came before it.
                    return content;
                }

                // Otherwise the first entry with content is remembered as a fallback for when
                // connector 0 is absent or empty.
                firstContent ??= content;
            }

            return firstContent;
        }

        // Other form: a map keyed by "0", whose text is read directly from content.content.
        if (connectorMessages.TryGetProperty("0", out var zeroEntry)
            && zeroEntry.TryGetProperty("content", out var contentOuter)
            && contentOuter.TryGetProperty("content", out var contentInner)
            && contentInner.ValueKind == JsonValueKind.String)
        {
            return contentInner.GetString();
        }

        return null;
    }

    private static string? ConnectorContent(JsonElement connectorMessage)
    {
        // Raw content is checked before encoded content. An empty raw value falls through to
        // encoded.
        foreach (var key in new[] { "raw", "encoded" })
        {
            if (connectorMessage.TryGetProperty(key, out var container)
                && container.TryGetProperty("content", out var contentElement)
                && contentElement.ValueKind == JsonValueKind.String)
            {
                var content = contentElement.GetString();
                if (!string.IsNullOrEmpty(content))
                    return content;
            }
        }

        return null;
    }

    /// <summary>
    /// Status 408 and every 5xx status are retried. Other 4xx codes besides 401 and 403 go through
    /// EnsureSuccessStatusCode instead.
    /// </summary>
    private static bool IsTransientError(System.Net.HttpStatusCode statusCode) =>
        (int)statusCode >= 500 || statusCode == System.Net.HttpStatusCode.RequestTimeout;

    /// <summary>
    /// Private signal from PollChannelAsync to StreamMessagesAsync that polling must stop. It
    /// carries no data.
    /// </summary>
    private sealed class AuthenticationFailureException : Exception
    {
    }
}
