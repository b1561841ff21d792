/*
 * Authenticates a request by its API key header. A missing header gives no result, and a blank or
 * unknown key fails. A key the validator resolves becomes a principal with the user ID, an org_id
 * claim and an "apikey" method claim, and the OrgMember and Loft policies require that org_id
 * claim.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Belrorex.Bridge.Auth;

/// <summary>
/// API key authentication handler.
/// Validates the X-API-Key header, looks up metadata via IApiKeyValidator,
/// and synthesises user and org claims for downstream authorization.
/// </summary>
public class ApiKeyAuthHandler : AuthenticationHandler<ApiKeyAuthOptions>
{
    private readonly IApiKeyValidator _validator;

    public ApiKeyAuthHandler(
        IOptionsMonitor<ApiKeyAuthOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IApiKeyValidator validator)
        : base(options, logger, encoder)
    {
        _validator = validator;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // NoResult rather than Fail, so an absent header leaves the request unauthenticated
        // instead of rejected.
        if (!Request.Headers.TryGetValue(ApiKeyAuthOptions.HeaderName, out var headerValues))
            return AuthenticateResult.NoResult();

        // If the header is repeated, only its first value is checked.
        var apiKey = headerValues.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(apiKey))
            return AuthenticateResult.Fail("API key is empty.");

        var keyInfo = await _validator.ValidateAsync(apiKey);
        if (keyInfo is null)
            return AuthenticateResult.Fail("Invalid API key.");

        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, keyInfo.UserId),
            new Claim("org_id", keyInfo.OrgId),
            new Claim(ClaimTypes.AuthenticationMethod, "apikey"),
        };

        // Passing the scheme name as the authentication type makes the identity count as
        // authenticated, which RequireAuthenticatedUser depends on.
        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        return AuthenticateResult.Success(ticket);
    }
}
