/*
 * Maps four auth routes onto the caller's group and implements each as a private handler that
 * works through the injected IAuthProvider. Activation and dev login require the provider to be a
 * LocalProfileAuthProvider, which records a profile through ActivateAsync. The OAuth route always
 * stores the tokens, but activates only when an email is given and that local provider is present.
 * Each handler ends by reading the current profile and returning it through ToDto inside an
 * ApiResponse.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// Authentication endpoints for login, OAuth token, and dev mode.
/// </summary>
public static class AuthEndpoints
{
    /// <summary>
    /// Returns the same group it was given, so mapping calls can be chained. The Produces calls
    /// only declare response shapes as endpoint metadata.
    /// </summary>
    public static RouteGroupBuilder MapAuthEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/auth/profile", HandleGetProfile)
            .Produces<ApiResponse<AuthProfileResponse>>();

        group.MapPost("/auth/activate", HandleActivateLicense)
            .Produces<ApiResponse<ActivateLicenseResponse>>();

        group.MapPost("/auth/oauth-token", HandleAcceptOAuthToken)
            .Produces<ApiResponse<OAuthTokenResponse>>();

        group.MapPost("/auth/dev-login", HandleDevLogin)
            .Produces<ApiResponse<DevLoginResponse>>();

        return group;
    }

    /// <summary>
    /// Validates first, then loads the profile, so the response combines the validation outcome
    /// (validity, tier, expiry, error) with whatever profile exists. It answers 200 even when
    /// validation reports the license as invalid.
    /// </summary>
    private static async Task<IResult> HandleGetProfile(
        [FromServices] IAuthProvider authProvider,
        CancellationToken ct)
    {
        var result = await authProvider.ValidateAsync(ct);
        var profile = await authProvider.GetProfileAsync(ct);

        return Results.Ok(ApiResponse<AuthProfileResponse>.Ok(new AuthProfileResponse
        {
            IsAuthenticated = authProvider.IsAuthenticated,
            IsValid = result.IsValid,
            Tier = result.Tier.ToString().ToLowerInvariant(),
            ExpiresAt = result.ExpiresAt,
            ErrorMessage = result.ErrorMessage,
            Profile = ToDto(profile)
        }));
    }

    private static async Task<IResult> HandleActivateLicense(
        ActivateLicenseRequest request,
        [FromServices] IAuthProvider authProvider,
        CancellationToken ct)
    {
        // Any provider other than LocalProfileAuthProvider is rejected with 400 before the body is
        // checked.
        if (authProvider is not LocalProfileAuthProvider localProvider)
            return ApiResults.BadRequest("INVALID_REQUEST", "License activation is only supported in local/desktop mode");

        if (string.IsNullOrWhiteSpace(request.Email))
            return ApiResults.BadRequest("VALIDATION_ERROR", "Email is required");

        var result = await localProvider.ActivateAsync(
            request.Username ?? request.Email.Split('@')[0],
            request.Email,
            request.LicenseKey,
            request.Preferences,
            ct);

        // The profile is read again after activation so the response shows the state after
        // ActivateAsync ran.
        var profile = await localProvider.GetProfileAsync(ct);

        return Results.Ok(ApiResponse<ActivateLicenseResponse>.Ok(new ActivateLicenseResponse
        {
            IsValid = result.IsValid,
            Tier = result.Tier.ToString().ToLowerInvariant(),
            ExpiresAt = result.ExpiresAt,
            ErrorMessage = result.ErrorMessage,
            Profile = ToDto(profile)
        }));
    }

    private static async Task<IResult> HandleAcceptOAuthToken(
        OAuthTokenRequest request,
        [FromServices] IOAuthTokenStore tokenStore,
        [FromServices] IAuthProvider authProvider,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.AccessToken))
            return ApiResults.BadRequest("VALIDATION_ERROR", "Access token is required");

        if (string.IsNullOrWhiteSpace(request.RefreshToken))
            return ApiResults.BadRequest("VALIDATION_ERROR", "Refresh token is required");

        // ExpiresAt is read as Unix seconds. When it is absent, the token is treated as valid for
        // one hour from now, and that same value is stored and returned.
        var expiresAt = request.ExpiresAt.HasValue
            ? DateTimeOffset.FromUnixTimeSeconds(request.ExpiresAt.Value)
            : DateTimeOffset.UtcNow.AddHours(1);

        // Tokens are stored before activation is attempted, and storing happens whether or not an
        // email is supplied.
        tokenStore.StoreToken(request.AccessToken, request.RefreshToken, expiresAt);

        // Auto-activate when cloud auth is accepted
        if (!string.IsNullOrWhiteSpace(request.Email) && authProvider is LocalProfileAuthProvider localProvider)
        {
            // The activation result is not inspected. The preferences mark the profile as
            // cloud-connected and record the provider, which is "unknown" when none was sent.
            await localProvider.ActivateAsync(
                request.Email.Split('@')[0],
                request.Email,
                null,
                new Dictionary<string, string>
                {
                    ["cloud_provider"] = request.Provider ?? "unknown",
                    ["cloud_connected"] = "true"
                },
                ct);
        }

        // Reads the profile from the general provider, so a non-local provider still returns
        // whatever profile it reports.
        var profile = await authProvider.GetProfileAsync(ct);

        return Results.Ok(ApiResponse<OAuthTokenResponse>.Ok(new OAuthTokenResponse
        {
            Email = request.Email,
            Provider = request.Provider,
            ExpiresAt = expiresAt,
            Profile = ToDto(profile)
        }));
    }

    private static async Task<IResult> HandleDevLogin(
        DevLoginRequest request,
        [FromServices] IAuthProvider authProvider,
        CancellationToken ct)
    {
        // Non-local providers get 404 rather than 400 here, so the route looks absent outside
        // local auth mode.
        if (authProvider is not LocalProfileAuthProvider localProvider)
            return ApiResults.NotFound("Dev login is only available in local auth mode");

        if (string.IsNullOrWhiteSpace(request.Email))
            return ApiResults.BadRequest("VALIDATION_ERROR", "Email is required");

        // Matching is case-insensitive: "PRO" becomes "Professional" and "Enterprise" becomes
        // "Enterprise". Null or any unrecognised value, such as "gold", becomes "Free".
        var tier = request.Tier?.ToLowerInvariant() switch
        {
            "pro" or "professional" => "Professional",
            "enterprise" => "Enterprise",
            _ => "Free"
        };

        // The chosen tier is passed only as the dev_tier preference, and no license key is sent.
        var result = await localProvider.ActivateAsync(
            request.Email.Split('@')[0],
            request.Email,
            null,
            new Dictionary<string, string> { ["dev_tier"] = tier },
            ct);

        var profile = await localProvider.GetProfileAsync(ct);

        return Results.Ok(ApiResponse<DevLoginResponse>.Ok(new DevLoginResponse
        {
            IsValid = true,
            Tier = tier,
            DevMode = true,
            Profile = ToDto(profile)
        }));
    }

    /// <summary>
    /// A null profile gives a null DTO, so handlers can pass a missing profile straight through.
    /// The tier enum is lowercased to match the other Tier fields.
    /// </summary>
    private static AuthProfileDto? ToDto(UserProfile? profile)
    {
        if (profile is null) return null;
        return new AuthProfileDto
        {
            Username = profile.Username,
            Email = profile.Email,
            Tier = profile.Tier.ToString().ToLowerInvariant(),
            ActivationDate = profile.ActivationDate,
            Preferences = profile.Preferences
        };
    }
}
