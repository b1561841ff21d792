/*
 * Immutable request and response records for license activation, OAuth token handoff, checkout and
 * portal sessions, subscription status and usage metrics.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Only Email is required; Username, LicenseKey and Preferences default to null when omitted.
/// </summary>
public record ActivateLicenseRequest(
    string Email,
    string? Username = null,
    string? LicenseKey = null,
    Dictionary<string, string>? Preferences = null);

public record OAuthTokenRequest(
    string AccessToken,
    string RefreshToken,
    string? Email = null,
    string? Provider = null,
    long? ExpiresAt = null);

public record CheckoutRequest(
    string PriceId,
    string SuccessUrl,
    string CancelUrl);

public record CheckoutResponse(string SessionUrl);

public record PortalRequest(string ReturnUrl);

public record PortalResponse(string PortalUrl);

/// <summary>
/// TrialEnd and GracePeriodEnd are nullable, so either date may be absent.
/// </summary>
public record SubscriptionInfoResponse(
    string Tier,
    string Status,
    bool AnnualBilling,
    bool CptAddonActive,
    DateTime? TrialEnd,
    DateTime? GracePeriodEnd,
    int DaysRemaining);

public record UsageMetricResponse(
    long Current,
    long Limit,
    double Percentage);
