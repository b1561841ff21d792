/*
 * Holds a single token set in process memory behind one lock, so concurrent readers never see a
 * half-written update. Expiry is compared with the current UTC time on every read instead of being
 * kept as a flag.
 */
namespace Belrorex.Bridge.Auth;

/// <summary>
/// In-memory OAuth token store. Stores tokens in memory (lost on app restart).
/// </summary>
public class InMemoryOAuthTokenStore : IOAuthTokenStore
{
    private readonly object _lock = new();
    private string? _accessToken;
    private string? _refreshToken;
    /// <summary>
    /// MinValue marks the state with no token. Clear resets to it, so expiry checks fail until
    /// StoreToken runs again.
    /// </summary>
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    /// <inheritdoc />
    public void StoreToken(string accessToken, string refreshToken, DateTimeOffset expiresAt)
    {
        lock (_lock)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _expiresAt = expiresAt;
        }
    }

    /// <inheritdoc />
    public string? GetAccessToken()
    {
        lock (_lock)
        {
            // An expired token yields null but stays stored until Clear or the next StoreToken
            // replaces it.
            return _expiresAt > DateTimeOffset.UtcNow ? _accessToken : null;
        }
    }

    /// <inheritdoc />
    public bool HasValidToken()
    {
        lock (_lock)
        {
            return _accessToken != null && _expiresAt > DateTimeOffset.UtcNow;
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        lock (_lock)
        {
            _accessToken = null;
            _refreshToken = null;
            _expiresAt = DateTimeOffset.MinValue;
        }
    }
}
