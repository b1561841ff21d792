using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Fhir;

/// <summary>
/// Manages OAuth 2.0 client_credentials token lifecycle for SMART on FHIR backend services.
/// Caches access tokens per token endpoint, client and scopes with automatic refresh at 75-85% TTL (with jitter).
/// Concurrent callers are serialized through a single refresh lock (no thundering herd).
/// </summary>
public sealed class SmartTokenManager : ISmartTokenManager
{
    /// <summary>
    /// Cached token state.
    /// </summary>
    private sealed record CachedToken(
        string AccessToken,
        DateTimeOffset RefreshAt)
    {
        /// <summary>
        /// Compared against the jittered refresh time, not the token's real expiry, so a token is
        /// replaced while it is still usable.
        /// </summary>
        public bool NeedsRefresh => DateTimeOffset.UtcNow >= RefreshAt;
    }

    /// <summary>
    /// Keyed by token endpoint, client id and scopes, so configurations sharing an endpoint but
    /// differing in client or scopes keep separate cached tokens.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedToken> _tokenCache = new();
    private readonly HttpClient _httpClient;
    private readonly ILogger<SmartTokenManager> _logger;
    /// <summary>
    /// One lock for all endpoints: a slow token request to one endpoint delays refreshes for every
    /// other endpoint.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Shared static Random; it is only read inside the refresh lock of each instance, but separate
    /// instances can call it concurrently.
    /// </summary>
    private static readonly Random Jitter = new();

    public SmartTokenManager(
        HttpClient httpClient,
        ILogger<SmartTokenManager> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets a valid access token for the given SMART configuration.
    /// Returns cached token if still valid; otherwise acquires a fresh one.
    /// Thread-safe: concurrent callers wait on a single lock while a token is acquired.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(
        SmartConfiguration config,
        CancellationToken ct = default)
    {
        // Fast path: check if we have a valid cached token
        var cacheKey = CacheKey(config);
        if (_tokenCache.TryGetValue(cacheKey, out var cached) && !cached.NeedsRefresh)
        {
            return cached.AccessToken;
        }

        // Slow path: acquire lock to avoid thundering herd
        await _refreshLock.WaitAsync(ct);
        try
        {
            // Double-check after acquiring lock (another thread may have refreshed)
            if (_tokenCache.TryGetValue(cacheKey, out cached) && !cached.NeedsRefresh)
            {
                // Another caller may have refreshed while this one waited, so the cache is checked
                // again before posting.
                return cached.AccessToken;
            }

            // Acquire new token
            var newToken = await AcquireTokenAsync(config, ct);
            // A null result is not cached, so every later call retries the token endpoint while
            // acquisition keeps failing.
            return newToken;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Invalidates the cached token for a token endpoint, forcing a fresh acquisition on next call.
    /// Can be called if a request fails with 401 Unauthorized.
    /// </summary>
    public void InvalidateToken(string tokenEndpoint)
    {
        // Removing without the lock is fine for the dictionary, but a refresh already in flight
        // can put a token back right after this.
        foreach (var key in _tokenCache.Keys)
        {
            if (key.StartsWith(tokenEndpoint + "\n", StringComparison.Ordinal))
            {
                _tokenCache.TryRemove(key, out _);
            }
        }
        _logger.LogInformation("Invalidated cached token for {TokenEndpoint}", tokenEndpoint);
    }

    private static string CacheKey(SmartConfiguration config)
    {
        return $"{config.TokenEndpoint}\n{config.ClientId}\n{string.Join(" ", config.Scopes)}";
    }

    /// <summary>
    /// Posts to the token endpoint to acquire a new access token using client_credentials grant.
    /// Caches the token and sets refresh time to TTL * 0.75 with jitter.
    /// </summary>
    private async Task<string?> AcquireTokenAsync(
        SmartConfiguration config,
        CancellationToken ct)
    {
        try
        {
            // Resolve secret (handle $env: prefix)
            var secret = ResolveSecret(config.ClientSecret);
            var scopeString = string.Join(" ", config.Scopes);

            // Build form body
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = config.ClientId,
                ["client_secret"] = secret,
                ["scope"] = scopeString
            });

            var request = new HttpRequestMessage(HttpMethod.Post, config.TokenEndpoint);
            request.Content = content;
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = await _httpClient.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(
                    "Token acquisition failed with status {StatusCode} from {TokenEndpoint}",
                    (int)response.StatusCode, config.TokenEndpoint);
                // Failures return null rather than throwing; callers must handle a missing token.
                return null;
            }

            // Parse JSON response
            var responseContent = await response.Content.ReadAsStringAsync(ct);
            using var jsonDoc = System.Text.Json.JsonDocument.Parse(responseContent);
            var root = jsonDoc.RootElement;

            if (!root.TryGetProperty("access_token", out var accessTokenElement))
            {
                _logger.LogError(
                    "Token response missing access_token field from {TokenEndpoint}",
                    config.TokenEndpoint);
                return null;
            }

            // A JSON null access_token gives null here, which is then cached and returned as if
            // valid.
            var accessToken = accessTokenElement.GetString();

            // Extract TTL from response, fallback to 1 hour (3600s) if not provided
            var ttlSeconds = root.TryGetProperty("expires_in", out var ttlElement) ? ttlElement.GetInt32() : 3600;

            // Calculate refresh time: now + 75% of TTL plus up to 10% jitter to avoid herd
            var refreshIn = ttlSeconds * (0.75 + Jitter.NextDouble() * 0.1);
            var refreshAt = DateTimeOffset.UtcNow.AddSeconds(refreshIn);

            // Cache and return
            _tokenCache[CacheKey(config)] = new CachedToken(accessToken!, refreshAt);
            _logger.LogInformation(
                "Acquired SMART token for {TokenEndpoint}, expires in {ExpiresIn}s",
                config.TokenEndpoint, ttlSeconds);

            return accessToken;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it; every other failure, including a missing
            // environment secret, is logged and yields null.
            _logger.LogError(ex, "Failed to acquire SMART token from {TokenEndpoint}", config.TokenEndpoint);
            return null;
        }
    }

    /// <summary>
    /// Resolves client secret, handling $env: prefix for environment variables.
    /// If secret starts with "$env:", looks up the environment variable value.
    /// Otherwise returns the secret as-is.
    /// </summary>
    private static string ResolveSecret(string clientSecret)
    {
        // The prefix match ignores case, but the variable name after it is used exactly as
        // written.
        if (clientSecret.StartsWith("$env:", StringComparison.OrdinalIgnoreCase))
        {
            // Five is the length of the prefix.
            var envVarName = clientSecret.Substring(5); // Skip "$env:"
            return Environment.GetEnvironmentVariable(envVarName)
                ?? throw new InvalidOperationException(
                    $"Environment variable '{envVarName}' not found for SMART client secret");
        }

        return clientSecret;
    }
}
