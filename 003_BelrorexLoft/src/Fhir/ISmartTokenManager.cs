namespace Belrorex.Loft.Fhir;

/// <summary>
/// Manages OAuth 2.0 client_credentials flow and token caching for SMART on FHIR.
/// </summary>
public interface ISmartTokenManager
{
    /// <summary>
    /// Gets a valid access token for the given SMART configuration.
    /// Returns a cached token if it has not expired; otherwise requests a fresh
    /// token from the authorization server.
    /// </summary>
    /// <param name="config">The SMART configuration containing the token URL, client credentials, and scopes.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The access token string.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the token request fails.</exception>
    Task<string> GetAccessTokenAsync(SmartConfiguration config, CancellationToken ct = default);

    /// <summary>
    /// Removes any cached token for the given token endpoint so the next call
    /// triggers a fresh request.
    /// </summary>
    /// <param name="tokenEndpoint">The token endpoint URL to invalidate.</param>
    void InvalidateToken(string tokenEndpoint);
}
