namespace Belrorex.Bridge.Auth;

/// <summary>
/// Metadata returned by IApiKeyValidator after resolving an API key.
/// </summary>
public record ApiKeyInfo(string UserId, string OrgId, string Email);
