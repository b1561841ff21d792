using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Services.Billing;

/// <summary>
/// Subscription, checkout, billing-portal and usage operations of an organisation.
/// </summary>
public interface IStripeSubscriptionService
{
    /// <summary>The organisation's current subscription.</summary>
    Task<SubscriptionInfoResponse> GetSubscriptionAsync(string orgId);

    /// <summary>Starts a checkout for <paramref name="priceId"/> and returns the URL to send the user to.</summary>
    Task<string> CreateCheckoutSessionAsync(string orgId, string priceId, string successUrl, string cancelUrl);

    /// <summary>Opens a billing-portal session and returns its URL.</summary>
    Task<string> CreatePortalSessionAsync(string orgId, string returnUrl);

    /// <summary>Today's usage against the tier's limits.</summary>
    Task<UsageInfoResponse> GetUsageAsync(string orgId);
}
