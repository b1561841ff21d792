/*
 * Talks to a server's admin REST API over one HttpClient: it reads server info, routes and route
 * statistics, posts a message to a route, and polls the event log as an async stream. Every
 * request goes through FetchAsync or SendWithRenewalAsync, which make sure a bearer token exists,
 * send a freshly built request, and on a 401 or 403 re-authenticate and resend once. The token and
 * the server info are cached per instance. Each is filled under its own single-slot semaphore,
 * with a re-check after the wait. Most HTTP and JSON failures come back as failed Result values,
 * or as empty event batches, rather than as exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using JsonException = System.Text.Json.JsonException;

namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// REST implementation of <see cref="IRhapsodyClient"/>. Handles Bearer-token authentication,
/// transparent single-shot re-auth on 401, and translates HTTP failures into
/// <see cref="Result{T}"/> values.
/// </summary>
/// <remarks>
/// <see cref="HttpClient.BaseAddress"/> must point at the server root (with a trailing slash)
/// so that the relative requests we send (e.g. <c>api/events</c>, <c>api/routes/{id}</c>)
/// compose against the IC admin REST API.
/// </remarks>
public class RhapsodyRestClient : IRhapsodyClient
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly RhapsodyClientOptions _options;
    private readonly ILogger<RhapsodyRestClient> _logger;
    /// <summary>
    /// _serverInfoLock guards the one-time fetch in GetServerInfoAsync, and _tokenLock serializes
    /// logins in EnsureAuthenticatedAsync; each allows one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _serverInfoLock = new(1, 1);
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    /// <summary>
    /// Written under the locks but read without them on the fast paths. _cachedToken is also read
    /// by ApplyAuth for every request, and it is null until a token is resolved or after a forced
    /// renewal whose login failed.
    /// </summary>
    private RhapsodyServerInfo? _cachedServerInfo;
    private string? _cachedToken;

    public RhapsodyRestClient(
        HttpClient http,
        RhapsodyClientOptions options,
        ILogger<RhapsodyRestClient> logger)
    {
        _http = http;
        _options = options;
        _logger = logger;

        // Applies the configured limit to every request on this client; when it elapses HttpClient
        // raises TaskCanceledException, which the send and login paths report as a timeout.
        _http.Timeout = _options.RequestTimeout;

        // Ensure BaseAddress is set even if HttpClient was built without one — we use
        // relative URLs everywhere and rely on BaseAddress to compose them.
        if (_http.BaseAddress == null)
        {
            // The trailing slash matters for relative URI resolution: without it, the last path
            // segment of the base would be replaced by the relative api/... path instead of kept.
            _http.BaseAddress = new Uri($"{_options.NormalizedBaseUrl}/");
        }
    }

    public async Task<Result<RhapsodyServerInfo>> GetServerInfoAsync(CancellationToken cancellationToken = default)
    {
        // A configured version skips the network entirely and is not cached, so no login or
        // request happens on this path.
        if (_options.VersionOverride != null)
        {
            return Result<RhapsodyServerInfo>.Success(new RhapsodyServerInfo
            {
                Version = _options.VersionOverride,
            });
        }

        // Fast path without the lock; a failed fetch is never cached, so later calls try the
        // server again.
        if (_cachedServerInfo != null)
        {
            return Result<RhapsodyServerInfo>.Success(_cachedServerInfo);
        }

        await _serverInfoLock.WaitAsync(cancellationToken);
        try
        {
            // Re-check after waiting, because another caller may have filled the cache while this
            // one was queued; this avoids a second request.
            if (_cachedServerInfo != null)
            {
                return Result<RhapsodyServerInfo>.Success(_cachedServerInfo);
            }

            var raw = await FetchAsync("api/server/info", cancellationToken);
            if (!raw.IsSuccess)
            {
                return Result<RhapsodyServerInfo>.Failure(raw.Error.Message);
            }

            // ExtractVersionString accepts a bare JSON string, an object with a known version key,
            // or plain text; an object with none of those keys yields its whole trimmed text.
            var versionString = ExtractVersionString(raw!.Value);
            if (!RhapsodyVersion.TryParse(versionString, out var parsed))
            {
                _logger.LogWarning(
                    "Unparseable Rhapsody version '{Raw}' — defaulting to 7.x assumption",
                    versionString);
                // The fallback keeps the raw text so the unparsed value stays visible; for
                // example, a body of dev-build becomes Major 7, Minor 0, Raw dev-build.
                parsed = new RhapsodyVersion { Major = 7, Minor = 0, Raw = versionString ?? string.Empty };
            }

            _cachedServerInfo = new RhapsodyServerInfo { Version = parsed };
            return Result<RhapsodyServerInfo>.Success(_cachedServerInfo);
        }
        finally
        {
            _serverInfoLock.Release();
        }
    }

    public async Task<Result<IReadOnlyList<RhapsodyRoute>>> GetRoutesAsync(CancellationToken cancellationToken = default)
    {
        // A 404 here is a failure, unlike in GetRouteByIdAsync; only a JsonException from parsing
        // is caught below.
        var result = await FetchAsync("api/routes", cancellationToken);
        if (!result.IsSuccess)
        {
            return Result<IReadOnlyList<RhapsodyRoute>>.Failure(result.Error.Message);
        }

        try
        {
            var list = ParseRouteList(result!.Value);
            return Result<IReadOnlyList<RhapsodyRoute>>.Success(list);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse Rhapsody route list");
            return Result<IReadOnlyList<RhapsodyRoute>>.Failure($"Failed to parse route list: {ex.Message}");
        }
    }

    public async Task<Result<RhapsodyRoute?>> GetRouteByIdAsync(string routeId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(routeId))
        {
            return Result<RhapsodyRoute?>.Failure("routeId is required");
        }

        // allow404 makes a missing route come back as an empty success body rather than an error.
        var result = await FetchAsync(
            $"api/routes/{Uri.EscapeDataString(routeId)}",
            cancellationToken,
            allow404: true);
        if (!result.IsSuccess)
        {
            return Result<RhapsodyRoute?>.Failure(result.Error.Message);
        }

        // An empty body means either a 404 or a 2xx with no content, and both are reported as
        // success with no route, so callers must check for null rather than for failure.
        if (string.IsNullOrEmpty(result!.Value))
        {
            return Result<RhapsodyRoute?>.Success(null);
        }

        try
        {
            var route = ParseSingleRoute(result.Value);
            return Result<RhapsodyRoute?>.Success(route);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse Rhapsody route {RouteId}", routeId);
            return Result<RhapsodyRoute?>.Failure($"Failed to parse route: {ex.Message}");
        }
    }

    public async Task<Result<RhapsodyRouteStats>> GetRouteStatsAsync(string routeId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(routeId))
        {
            return Result<RhapsodyRouteStats>.Failure("routeId is required");
        }

        // The id is escaped so that a '/' or a space stays inside one path segment; unlike the
        // single-route lookup, a 404 is a failure.
        var result = await FetchAsync($"api/routes/{Uri.EscapeDataString(routeId)}/statistics", cancellationToken);
        if (!result.IsSuccess)
        {
            return Result<RhapsodyRouteStats>.Failure(result.Error.Message);
        }

        try
        {
            var stats = ParseRouteStats(routeId, result!.Value);
            return Result<RhapsodyRouteStats>.Success(stats);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse Rhapsody route stats for {RouteId}", routeId);
            return Result<RhapsodyRouteStats>.Failure($"Failed to parse route stats: {ex.Message}");
        }
    }

    public async Task<Result<RhapsodySendResult>> SendMessageAsync(
        string routeId,
        string rawMessage,
        RhapsodySendOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(routeId))
        {
            return Result<RhapsodySendResult>.Failure("routeId is required");
        }

        // Only null is rejected; an empty message is still posted.
        if (rawMessage == null)
        {
            return Result<RhapsodySendResult>.Failure("rawMessage is required");
        }

        options ??= new RhapsodySendOptions();
        // BuildSendQuery returns either an empty string or text starting with '?', so it can be
        // appended directly after the path.
        var queryString = BuildSendQuery(options);
        var route = $"api/routes/{Uri.EscapeDataString(routeId)}/messages{queryString}";

        // The request is built inside a factory because SendWithRenewalAsync may send twice, and
        // an HttpRequestMessage cannot be sent a second time.
        var result = await SendWithRenewalAsync(
            () =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, route)
                {
                    Content = new StringContent(rawMessage, Encoding.UTF8, "text/plain"),
                };
                req.Headers.Accept.Clear();
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                return req;
            },
            allow404: false,
            cancellationToken);

        if (!result.IsSuccess)
        {
            return Result<RhapsodySendResult>.Failure(result.Error.Message);
        }

        var body = result!.Value;
        string? messageId = null;
        // A blank response body still counts as success, with MessageId left null.
        if (!string.IsNullOrWhiteSpace(body))
        {
            messageId = ExtractMessageId(body);
        }

        return Result<RhapsodySendResult>.Success(new RhapsodySendResult
        {
            RouteId = routeId,
            MessageId = messageId,
        });
    }

    /// <summary>
    /// Endless polling iterator: it ends only through cancellation or an exception escaping the
    /// fetch, and never because the server returned nothing or failed.
    /// </summary>
    public async IAsyncEnumerable<RhapsodyEvent> StreamEventsAsync(
        string? routeId = null,
        DateTimeOffset? since = null,
        TimeSpan? pollInterval = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The default period is 10 seconds; the cursor starts at 0, which FetchEventBatchAsync
        // treats as meaning no minEventId.
        var interval = pollInterval ?? TimeSpan.FromSeconds(10);
        long lastEventId = 0;
        var sinceFilter = since;

        while (!cancellationToken.IsCancellationRequested)
        {
            IReadOnlyList<RhapsodyEvent> batch;
            try
            {
                // FetchEventBatchAsync turns HTTP and parse failures into an empty batch, so a
                // failing server makes the loop keep polling rather than end the stream.
                batch = await FetchEventBatchAsync(routeId, sinceFilter, lastEventId, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation during a poll ends the stream quietly; an
                // OperationCanceledException not caused by this token propagates to the consumer.
                yield break;
            }

            foreach (var ev in batch)
            {
                // The cursor tracks the highest id seen, not the last one in the batch: ids 5, 7,
                // 6 leave lastEventId at 7, and the next poll asks for minEventId=8. Events with
                // id 0 never move it.
                if (ev.EventId > lastEventId)
                {
                    lastEventId = ev.EventId;
                }

                // While lastEventId stays 0, the next poll repeats the same date-filtered query,
                // so events without a numeric id can be yielded again on each poll.
                yield return ev;
            }

            // The start date is sent until a poll yields an event id, so a poll with lastEventId
            // still 0 keeps the date filter.
            if (lastEventId > 0)
            {
                sinceFilter = null; // Once an id is seen we always use minEventId, not a date.
            }

            try
            {
                // The delay runs after every poll, including empty or failed ones, so requests are
                // spaced by at least the interval.
                await Task.Delay(interval, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }
        }
    }

    private async Task<IReadOnlyList<RhapsodyEvent>> FetchEventBatchAsync(
        string? routeId,
        DateTimeOffset? since,
        long lastEventId,
        CancellationToken cancellationToken)
    {
        // From StreamEventsAsync, at most one of startDate and minEventId is present; for example,
        // route r1 with cursor 7 gives api/events?routeId=r1&minEventId=8&limit=200.
        var queryParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(routeId))
        {
            queryParts.Add($"routeId={Uri.EscapeDataString(routeId)}");
        }

        if (since.HasValue)
        {
            // The round-trip "o" format keeps the offset and fractional seconds; escaping keeps
            // the '+' of a positive offset and the ':' separators intact in the query.
            queryParts.Add($"startDate={Uri.EscapeDataString(since.Value.ToString("o"))}");
        }

        if (lastEventId > 0)
        {
            queryParts.Add($"minEventId={lastEventId + 1}");
        }

        // Fixed page size; a larger backlog is drained over successive polls as the cursor moves
        // past each page.
        queryParts.Add("limit=200");

        var relative = $"api/events?{string.Join("&", queryParts)}";
        var result = await FetchAsync(relative, cancellationToken);
        if (!result.IsSuccess)
        {
            // Poll failures are logged only at Debug level and returned as an empty batch, so the
            // stream keeps going.
            _logger.LogDebug("Event poll failed: {Error}", result.Error.Message);
            return Array.Empty<RhapsodyEvent>();
        }

        try
        {
            return ParseEvents(result!.Value, routeId);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse Rhapsody event batch");
            return Array.Empty<RhapsodyEvent>();
        }
    }

    // ---------- HTTP plumbing with auto-reauth ----------

    private Task<Result<string>> FetchAsync(string relativePath, CancellationToken cancellationToken, bool allow404 = false)
    {
        // Every GET asks for JSON and takes the same auth-and-retry path as the POST in
        // SendMessageAsync.
        return SendWithRenewalAsync(
            () =>
            {
                var req = new HttpRequestMessage(HttpMethod.Get, relativePath);
                req.Headers.Accept.Clear();
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                return req;
            },
            allow404,
            cancellationToken);
    }

    private async Task<Result<string>> SendWithRenewalAsync(
        Func<HttpRequestMessage> buildRequest,
        bool allow404,
        CancellationToken cancellationToken)
    {
        // With password auth this logs in only when no token is cached; with a static token it
        // just stores that token again.
        var authResult = await EnsureAuthenticatedAsync(forceRenew: false, cancellationToken);
        if (!authResult.IsSuccess)
        {
            return Result<string>.Failure(authResult.Error.Message);
        }

        // First attempt.
        var first = await SendOnceAsync(buildRequest, allow404, cancellationToken);
        // Any outcome other than Unauthorized is returned as is, without a retry, including other
        // HTTP errors and transport failures.
        if (first.Outcome != AttemptOutcome.Unauthorized)
        {
            return first.Result;
        }

        // 401/403 — re-authenticate and retry once. If we have a static token we have nothing
        // to renew with, so the same 401 will be returned and the operator must fix their token.
        var renewResult = await EnsureAuthenticatedAsync(forceRenew: true, cancellationToken);
        if (!renewResult.IsSuccess)
        {
            return Result<string>.Failure(renewResult.Error.Message);
        }

        // The retry's result is returned whatever it is; a second 401 or 403 is not retried again.
        var retry = await SendOnceAsync(buildRequest, allow404, cancellationToken);
        return retry.Result;
    }

    private async Task<(AttemptOutcome Outcome, Result<string> Result)> SendOnceAsync(
        Func<HttpRequestMessage> buildRequest,
        bool allow404,
        CancellationToken cancellationToken)
    {
        // The request is disposed after this attempt, and the response is disposed in finally once
        // its body has been read into a string.
        using var request = buildRequest();
        // ApplyAuth reads the token cached by EnsureAuthenticatedAsync, so it must run after that
        // call; after a forced renewal it picks up the new token.
        ApplyAuth(request);

        HttpResponseMessage? response = null;
        try
        {
            response = await _http.SendAsync(request, cancellationToken);

            // 403 is treated like 401, so forbidden responses also trigger one re-login and
            // resend.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return (AttemptOutcome.Unauthorized, Result<string>.Failure(
                    $"Rhapsody authentication failed ({(int)response.StatusCode}). Verify credentials / token validity."));
            }

            // 404 counts as success only when the caller opted in, and then its empty body means
            // not found.
            if (allow404 && response.StatusCode == HttpStatusCode.NotFound)
            {
                return (AttemptOutcome.Success404, Result<string>.Success(string.Empty));
            }

            if (!response.IsSuccessStatusCode)
            {
                return (AttemptOutcome.OtherFailure, Result<string>.Failure(
                    $"Rhapsody request failed: {(int)response.StatusCode} {response.ReasonPhrase}"));
            }

            // The body is returned raw; parsing is left to the calling method.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            return (AttemptOutcome.Ok, Result<string>.Success(body));
        }
        catch (HttpRequestException ex)
        {
            return (AttemptOutcome.OtherFailure, Result<string>.Failure($"Rhapsody request failed: {ex.Message}"));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when HttpClient.Timeout elapsed, since the caller's token is not cancelled;
            // a real cancellation by the caller is not caught and propagates.
            return (AttemptOutcome.OtherFailure, Result<string>.Failure($"Rhapsody request timed out after {_options.RequestTimeout}"));
        }
        finally
        {
            response?.Dispose();
        }
    }

    private async Task<Result<string>> EnsureAuthenticatedAsync(bool forceRenew, CancellationToken cancellationToken)
    {
        var auth = _options.Auth;

        // A static token is returned on every call, forced or not, so renewal cannot change it.
        if (auth is RhapsodyAuth.StaticToken pre)
        {
            _cachedToken = pre.Token;
            return Result<string>.Success(pre.Token);
        }

        // Password path below.
        if (auth is not RhapsodyAuth.Password password)
        {
            // Any auth option other than the two known types makes every request fail before
            // anything is sent.
            return Result<string>.Failure("Unsupported Rhapsody auth mode.");
        }

        // Lock-free fast path for the common case where a token is already cached.
        if (!forceRenew && _cachedToken != null)
        {
            return Result<string>.Success(_cachedToken);
        }

        await _tokenLock.WaitAsync(cancellationToken);
        try
        {
            // Re-check after the wait, because a concurrent caller may have logged in already. A
            // forced renewal skips this check and always logs in.
            if (!forceRenew && _cachedToken != null)
            {
                return Result<string>.Success(_cachedToken);
            }

            if (forceRenew)
            {
                // Clearing the token first means a failed login leaves none, so ApplyAuth sends no
                // Authorization header and the next call logs in again instead of reusing the
                // rejected token.
                _cachedToken = null;
            }

            // Property names are serialized as written, giving a body with username and password
            // fields.
            var loginPayload = JsonSerializer.Serialize(
                new { username = password.Username, password = password.PasswordValue });

            // The login is sent directly rather than through SendOnceAsync, so it carries no
            // bearer header and is never retried.
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/login")
            {
                Content = new StringContent(loginPayload, Encoding.UTF8, "application/json"),
            };
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            HttpResponseMessage? response = null;
            try
            {
                response = await _http.SendAsync(request, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    return Result<string>.Failure(
                        $"Rhapsody login failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                }

                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                var token = ExtractLoginToken(body);
                // A 2xx response without a recognised string token field counts as a login failure
                // and leaves the cache empty.
                if (string.IsNullOrEmpty(token))
                {
                    return Result<string>.Failure("Rhapsody login response did not contain a token field.");
                }

                _cachedToken = token;
                return Result<string>.Success(token);
            }
            catch (HttpRequestException ex)
            {
                return Result<string>.Failure($"Rhapsody login failed: {ex.Message}");
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Result<string>.Failure($"Rhapsody login timed out after {_options.RequestTimeout}");
            }
            finally
            {
                response?.Dispose();
            }
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Synchronous header application — EnsureAuthenticatedAsync already runs before this
    /// method, so by the time we get here the token is resolved.
    /// </summary>
    private void ApplyAuth(HttpRequestMessage request)
    {
        // Reads the field once into a local, so the check and the header use the same value even
        // if a concurrent login replaces it.
        var token = _cachedToken;
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    // ---------- Response parsing ----------

    private static string? ExtractLoginToken(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        // Login response shape: {"token": "...", ...}.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Keys are tried in this order and the first one holding a string wins; a key with a
            // non-string value is skipped and the next name is tried.
            foreach (var name in new[] { "token", "accessToken", "access_token", "jwt" })
            {
                if (root.TryGetProperty(name, out var prop)
                    && prop.ValueKind == JsonValueKind.String)
                {
                    return prop.GetString();
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is treated as no token, which the caller reports as a login failure.
            return null;
        }

        return null;
    }

    private static string? ExtractVersionString(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A body that is just a JSON string, such as "7.2.1" in quotes, is unwrapped directly.
            if (root.ValueKind == JsonValueKind.String)
            {
                return root.GetString();
            }

            if (root.ValueKind == JsonValueKind.Object)
            {
                // The first key with a string value wins; an object with none of these keys falls
                // through to the raw-text return below.
                foreach (var name in new[] { "version", "serverVersion", "rhapsodyVersion" })
                {
                    if (root.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String)
                    {
                        return prop.GetString();
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Fall through — return raw text as the version string for the parser.
        }

        // Bare string fallback (no JSON wrapper at all).
        return json.Trim().Trim('"');
    }

    private static IReadOnlyList<RhapsodyRoute> ParseRouteList(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Some endpoints emit `{ "routes": [...] }`, others emit a raw array.
        JsonElement arrayElement = root;
        // An object without a routes property is not an error: ExtractArray then treats the object
        // itself as a single route.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("routes", out var inner))
        {
            arrayElement = inner;
        }

        return ExtractArray(arrayElement, ParseRouteObject);
    }

    private static RhapsodyRoute ParseSingleRoute(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Unwraps an optional route envelope; otherwise the root itself is taken as the route.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("route", out var inner))
        {
            root = inner;
        }

        return ParseRouteObject(root);
    }

    private static RhapsodyRoute ParseRouteObject(JsonElement element)
    {
        // ReadText returns a number as its text and any other non-string value as null, so an
        // unexpected value kind does not throw.
        var id = element.TryGetProperty("id", out var idProp) ? ReadText(idProp) ?? string.Empty : string.Empty;
        // A missing id or name becomes an empty string, never null, while description stays null
        // when absent.
        var name = element.TryGetProperty("name", out var nameProp) ? ReadText(nameProp) ?? string.Empty : string.Empty;
        var description = element.TryGetProperty("description", out var descProp) ? ReadText(descProp) : null;

        var enabled = false;
        // An explicit enabled flag wins over status. status counts only when enabled is absent,
        // and it matches running, enabled or active case-insensitively, so STOPPED gives false.
        if (element.TryGetProperty("enabled", out var enabledProp))
        {
            enabled = ReadBool(enabledProp);
        }
        else if (element.TryGetProperty("status", out var statusProp) && statusProp.ValueKind == JsonValueKind.String)
        {
            var status = statusProp.GetString();
            enabled = string.Equals(status, "running", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(status, "enabled", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);
        }

        // Revision falls back to 0 when it is absent, not a number, or outside the Int32 range.
        var revision = element.TryGetProperty("revision", out var rev) && rev.ValueKind == JsonValueKind.Number && rev.TryGetInt32(out var revInt) ? revInt : 0;

        DateTimeOffset? lastModified = null;
        if (element.TryGetProperty("lastModified", out var lm))
        {
            // A string goes through DateTimeOffset.TryParse with the current culture; a number is
            // read as Unix epoch milliseconds, so 1000 gives one second after the epoch.
            if (lm.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(lm.GetString(), out var parsed))
            {
                lastModified = parsed;
            }
            else if (lm.ValueKind == JsonValueKind.Number && lm.TryGetInt64(out var epoch))
            {
                lastModified = DateTimeOffset.FromUnixTimeMilliseconds(epoch);
            }
        }

        return new RhapsodyRoute
        {
            Id = id,
            Name = name,
            Description = description,
            Enabled = enabled,
            Revision = revision,
            LastModified = lastModified,
        };
    }

    private static RhapsodyRouteStats ParseRouteStats(string routeId, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Some servers nest under "routeStatistics" / "statistics".
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("routeStatistics", out var inner))
        {
            // routeStatistics is checked first and statistics only when it is absent; with
            // neither, the root object holds the counters.
            root = inner;
        }
        else if (root.ValueKind == JsonValueKind.Object
                 && root.TryGetProperty("statistics", out var inner2))
        {
            root = inner2;
        }

        // Each counter that is missing or unreadable reads as 0. The server's error field fills
        // Errored, and StatsComputedAt is this machine's clock at parse time, not a server value.
        return new RhapsodyRouteStats
        {
            RouteId = routeId,
            Received = ReadLong(root, "received"),
            Filtered = ReadLong(root, "filtered"),
            Sent = ReadLong(root, "sent"),
            Errored = ReadLong(root, "error"),
            Queued = ReadLong(root, "queued"),
            StatsComputedAt = DateTimeOffset.UtcNow,
        };
    }

    private static string BuildSendQuery(RhapsodySendOptions options)
    {
        var parts = new List<string>();
        // InputOnly is expressed as processFilters=false.
        if (options.InputOnly)
        {
            parts.Add("processFilters=false");
        }

        if (options.Filters is { Count: > 0 } filters)
        {
            foreach (var f in filters)
            {
                // filterId is repeated once per filter, and each value is encoded by
                // HttpUtility.UrlEncode, which writes a space as '+'.
                parts.Add($"filterId={System.Web.HttpUtility.UrlEncode(f)}");
            }
        }

        if (options.Properties is { Count: > 0 } props)
        {
            // Name and value are joined before encoding, so the '=' between them is encoded too:
            // key k with value "a b" becomes property=k%3da+b.
            foreach (var (key, value) in props)
            {
                // `property` is repeated with the form property=<name>=<value>
                parts.Add($"property={System.Web.HttpUtility.UrlEncode($"{key}={value}")}");
            }
        }

        // With no options set nothing is appended, so the path ends at /messages.
        return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
    }

    private static string? ExtractMessageId(string body)
    {
        // The admin REST API responds with a plain UUID as the body in many implementations.
        // Some builds wrap it in JSON like {"messageId": "..."}.
        var trimmed = body.Trim().Trim('"');
        // A body made only of whitespace or quotes yields no id.
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        try
        {
            // The untrimmed body is parsed. A quoted JSON string like "abc" parses but is not an
            // object, so the trimmed text abc is returned below.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var name in new[] { "messageId", "id", "messageID" })
                {
                    // The first key present decides: a string or number becomes the id, and any
                    // other kind returns null without trying the remaining names.
                    if (root.TryGetProperty(name, out var prop))
                    {
                        return prop.ValueKind switch
                        {
                            JsonValueKind.String => prop.GetString(),
                            JsonValueKind.Number => prop.ToString(),
                            _ => null,
                        };
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON — fall back to the raw body as the identifier.
        }

        // Reached for non-JSON bodies, JSON strings and objects without any id key; in the last
        // case the whole trimmed JSON text is returned as the id.
        return trimmed;
    }

    private static IReadOnlyList<RhapsodyEvent> ParseEvents(string json, string? routeIdContext)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        JsonElement arrayElement = root;
        // events is preferred over list; an object with neither is treated as a single event by
        // ExtractArray.
        if (root.ValueKind == JsonValueKind.Object)
        {
            if (root.TryGetProperty("events", out var inner))
            {
                arrayElement = inner;
            }
            else if (root.TryGetProperty("list", out var inner2))
            {
                arrayElement = inner2;
            }
        }

        // routeIdContext is the poll's route filter, used as the event's route when the event
        // carries no string routeId.
        return ExtractArray(arrayElement, el => ParseEventObject(el, routeIdContext));
    }

    private static RhapsodyEvent ParseEventObject(JsonElement element, string? routeIdContext)
    {
        // Ids that are absent, non-numeric or beyond Int64 become 0, and such events never advance
        // the stream cursor.
        long id = element.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.Number && idProp.TryGetInt64(out var idVal)
            ? idVal
            : 0;

        // "severity" takes precedence over "level". A value that is neither a string nor a number
        // there reads as Information.
        var severity = element.TryGetProperty("severity", out var sev)
            ? ParseSeverity(ReadText(sev))
            : element.TryGetProperty("level", out var lvl)
                ? ParseSeverity(ReadText(lvl))
                : RhapsodyEventSeverity.Information;

        // type is preferred over name, and either may be a number, which comes back as its raw
        // text.
        var eventType = element.TryGetProperty("type", out var et)
            ? ReadText(et)
            : element.TryGetProperty("name", out var nm)
                ? ReadText(nm)
                : null;

        var outcome = element.TryGetProperty("outcome", out var o) ? ReadText(o) : null;

        // message wins over description; an absent or non-text value leaves an empty string rather
        // than null.
        var message = string.Empty;
        if (element.TryGetProperty("message", out var m))
        {
            message = ReadText(m) ?? string.Empty;
        }
        else if (element.TryGetProperty("description", out var d))
        {
            message = ReadText(d) ?? string.Empty;
        }

        // Defaults to the current UTC time when timestamp is missing or unreadable; strings and
        // epoch milliseconds are handled as for a route's lastModified.
        var occurredAt = DateTimeOffset.UtcNow;
        if (element.TryGetProperty("timestamp", out var ts))
        {
            if (ts.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(ts.GetString(), out var parsed))
            {
                occurredAt = parsed;
            }
            else if (ts.ValueKind == JsonValueKind.Number && ts.TryGetInt64(out var epoch))
            {
                occurredAt = DateTimeOffset.FromUnixTimeMilliseconds(epoch);
            }
        }

        // userName is preferred over userId; a numeric userId comes back as its digits.
        var userName = element.TryGetProperty("userName", out var user)
            ? ReadText(user)
            : element.TryGetProperty("userId", out var userId)
                ? ReadText(userId)
                : null;

        var route = routeIdContext;
        // Only a string routeId overrides the context; a numeric one is ignored.
        if (element.TryGetProperty("routeId", out var r) && r.ValueKind == JsonValueKind.String)
        {
            route = r.GetString();
        }

        return new RhapsodyEvent
        {
            EventId = id,
            OccurredAt = occurredAt,
            Severity = severity,
            EventType = eventType,
            Outcome = outcome,
            Message = message,
            RouteId = route,
            UserName = userName,
        };
    }

    private static RhapsodyEventSeverity ParseSeverity(string? level)
    {
        // Matching ignores case through ToUpperInvariant, so warn gives Warning; null, numeric
        // text and unknown names such as DEBUG all map to Information.
        return level?.ToUpperInvariant() switch
        {
            "ERROR" or "ERR" or "FATAL" => RhapsodyEventSeverity.Error,
            "WARNING" or "WARN" => RhapsodyEventSeverity.Warning,
            _ => RhapsodyEventSeverity.Information,
        };
    }

    private static IReadOnlyList<T> ExtractArray<T>(JsonElement element, Func<JsonElement, T> parser)
    {
        // The list is pre-sized from the array length, and each item goes through the parser,
        // which for routes and events reads object properties.
        if (element.ValueKind == JsonValueKind.Array)
        {
            var list = new List<T>(element.GetArrayLength());
            foreach (var item in element.EnumerateArray())
            {
                list.Add(parser(item));
            }

            return list;
        }

        if (element.ValueKind == JsonValueKind.Object)
        {
            // A lone object is wrapped as a one-item list; null, strings and numbers give an empty
            // list.
            return new[] { parser(element) };
        }

        return Array.Empty<T>();
    }

    private static string? ReadText(JsonElement element)
    {
        // Numbers come back as their raw JSON text, so 12.50 stays 12.50 rather than being
        // reformatted; true, false, null, objects and arrays give null.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            _ => null,
        };
    }

    private static bool ReadBool(JsonElement element)
    {
        // String values go through bool.TryParse, so "True" and "false" work in any case, while
        // "1", "yes" and numbers read as false.
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(element.GetString(), out var b) => b,
            _ => false,
        };
    }

    private static long ReadLong(JsonElement parent, string property)
    {
        if (!parent.TryGetProperty(property, out var el))
        {
            return 0;
        }

        // Fractional values, values beyond Int64, non-numeric strings and other kinds all read as
        // 0, as does a missing property.
        return el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetInt64(out var l) => l,
            JsonValueKind.String when long.TryParse(el.GetString(), out var s) => s,
            _ => 0,
        };
    }

    /// <summary>
    /// Only Unauthorized changes control flow in SendWithRenewalAsync; the other values just label
    /// the attempt alongside its Result.
    /// </summary>
    private enum AttemptOutcome
    {
        Ok,
        Unauthorized,
        OtherFailure,
        Success404,
    }
}
