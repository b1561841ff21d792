/*
 * Answers subscription and usage queries locally from the signed-in session's tier, with no
 * network calls. Checkout and portal methods only echo the caller's URL with marker query
 * parameters appended. Usage reports zero consumption against per-tier limits from a static table.
 * It gets the tier through GetSubscriptionAsync, so both views agree on it.
 */
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Auth;

namespace Belrorex.Bridge.Services.Billing;

/// <summary>
/// Local-mode subscription service backed by the current auth session tier.
/// Provides truthful free/trial/professional behavior without touching Stripe.
/// </summary>
public class MockStripeSubscriptionService : IStripeSubscriptionService
{
    private readonly IAuthProvider _authProvider;

    public MockStripeSubscriptionService(IAuthProvider authProvider)
    {
        _authProvider = authProvider;
    }

    public async Task<SubscriptionInfoResponse> GetSubscriptionAsync(string orgId)
    {
        var auth = await _authProvider.ValidateAsync();
        var tier = auth.Tier.ToString().ToLowerInvariant();
        // Any tier other than free counts as an active subscription; no trial or grace dates are
        // ever produced here.
        var status = tier == "free" ? "none" : "active";

        return new SubscriptionInfoResponse(
            Tier: tier,
            Status: status,
            AnnualBilling: false,
            CptAddonActive: false,
            TrialEnd: null,
            GracePeriodEnd: null,
            DaysRemaining: 0);
    }

    public Task<string> CreateCheckoutSessionAsync(string orgId, string priceId, string successUrl, string cancelUrl)
    {
        // Example: success URL "/billing/done" and price "p1" give
        // "/billing/done?mock_checkout=success&price=p1".
        return Task.FromResult($"{successUrl}?mock_checkout=success&price={priceId}");
    }

    public Task<string> CreatePortalSessionAsync(string orgId, string returnUrl)
    {
        return Task.FromResult($"{returnUrl}?mock_portal=true");
    }

    public async Task<UsageInfoResponse> GetUsageAsync(string orgId)
    {
        var subscription = await GetSubscriptionAsync(orgId);
        // Tiers missing from the table fall back to 100, the free limit.
        var limits = TierLimits.GetValueOrDefault(subscription.Tier, 100);

        return new UsageInfoResponse(
            Metrics: new Dictionary<string, UsageMetricResponse>
            {
                ["messages_generated"] = new(0, limits, 0),
                ["ai_tokens_used"] = new(0, limits, 0),
                ["api_calls"] = new(0, limits, 0)
            },
            Tier: subscription.Tier);
    }

    private static readonly Dictionary<string, long> TierLimits = new()
    {
        ["free"] = 100,
        ["trial"] = 1000,
        ["professional"] = 10000,
        ["enterprise"] = -1
    };
}
