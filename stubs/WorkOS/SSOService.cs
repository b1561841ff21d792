// STAND-IN: the single sign-on part of the WorkOS client library (not served here). It exchanges an
// authorization code for the signed-in user's profile at POST {ApiBaseUrl}/sso/token.
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace WorkOS;

/// <summary>Options of <see cref="SSOService.GetProfileAndTokenAsync"/>.</summary>
public sealed class GetProfileAndTokenOptions
{
    /// <summary>The application's client id.</summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>The authorization code from the sign-in redirect.</summary>
    public string Code { get; set; } = string.Empty;
}

/// <summary>A signed-in user's profile.</summary>
public sealed class Profile
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("first_name")] public string? FirstName { get; set; }
    [JsonPropertyName("last_name")] public string? LastName { get; set; }
    [JsonPropertyName("organization_id")] public string? OrganizationId { get; set; }
    [JsonPropertyName("connection_type")] public string? ConnectionType { get; set; }
}

/// <summary>The answer to a code exchange.</summary>
public sealed class GetProfileAndTokenResponse
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = string.Empty;
    [JsonPropertyName("profile")] public Profile Profile { get; set; } = new();
}

/// <summary>The single sign-on calls.</summary>
public sealed class SSOService
{
    private readonly WorkOSClient _client;

    public SSOService(WorkOSClient client) => _client = client;

    /// <summary>Exchanges an authorization code for the user's profile and an access token.</summary>
    /// <exception cref="HttpRequestException">The service refused the code.</exception>
    public async Task<GetProfileAndTokenResponse> GetProfileAndTokenAsync(
        GetProfileAndTokenOptions options, CancellationToken cancellationToken = default)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = options.ClientId,
            ["client_secret"] = _client.Options.ApiKey,
            ["grant_type"] = "authorization_code",
            ["code"] = options.Code,
        });
        var response = await _client.HttpClient.PostAsync(
            _client.Options.ApiBaseUrl.TrimEnd('/') + "/sso/token", form, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GetProfileAndTokenResponse>(cancellationToken)
               ?? throw new HttpRequestException("Empty answer from the sign-in service.");
    }
}
