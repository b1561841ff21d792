namespace Belrorex.Bridge.Auth;

/// <summary>
/// Holds the OAuth tokens handed over by a cloud sign-in.
/// </summary>
public interface IOAuthTokenStore
{
    /// <summary>Stores a token pair and its expiry, replacing any earlier one.</summary>
    void StoreToken(string accessToken, string refreshToken, DateTimeOffset expiresAt);

    /// <summary>The access token while it is unexpired; null otherwise.</summary>
    string? GetAccessToken();

    /// <summary>True while an unexpired access token is held.</summary>
    bool HasValidToken();

    /// <summary>Forgets the stored tokens.</summary>
    void Clear();
}
