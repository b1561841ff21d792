using Belrorex.Loft.Enterprise;
using WorkOS;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// SSO through the hosted sign-in service: the authorization code from the sign-in redirect is
/// exchanged for the user's profile with the org's configured client id.
/// </summary>
internal sealed class WorkOSSsoProvider : ISsoProvider
{
    private readonly SsoProviderConfig _config;
    private readonly WorkOSClient _client;
    private readonly ILogger _logger;

    public WorkOSSsoProvider(SsoProviderConfig config, WorkOSClient client, ILogger logger)
    {
        _config = config;
        _client = client;
        _logger = logger;
    }

    public string ProviderType => _config.ProviderType;

    public async Task<SsoAuthResult> AuthenticateAsync(string assertionOrCode, CancellationToken ct = default)
    {
        try
        {
            var answer = await new SSOService(_client).GetProfileAndTokenAsync(
                new GetProfileAndTokenOptions { ClientId = _config.ClientId ?? string.Empty, Code = assertionOrCode }, ct);
            return new SsoAuthResult(
                IsSuccess: true,
                UserId: answer.Profile.Id,
                Email: answer.Profile.Email,
                OrgId: _config.OrgId.ToString(),
                ErrorMessage: null);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "SSO code exchange failed for org {OrgId}", _config.OrgId);
            return new SsoAuthResult(
                IsSuccess: false,
                UserId: null,
                Email: null,
                OrgId: _config.OrgId.ToString(),
                ErrorMessage: "SSO code exchange failed: " + ex.Message);
        }
    }

    /// <summary>The sign-in service keeps no SSO sessions to check, so every session token is rejected.</summary>
    public Task<bool> ValidateSessionAsync(string sessionToken, CancellationToken ct = default)
    {
        _logger.LogDebug("SSO session validation for {ProviderType}", _config.ProviderType);
        return Task.FromResult(false);
    }
}
