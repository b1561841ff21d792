namespace Belrorex.Bridge.Auth;

/// <summary>
/// Resolves an API key (the X-API-Key header) to its owner.
/// </summary>
public interface IApiKeyValidator
{
    /// <summary>The key's owner, or null for an unknown, revoked or expired key.</summary>
    Task<ApiKeyInfo?> ValidateAsync(string apiKey);
}
