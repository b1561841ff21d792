/*
 * Serves subscription state, billing sessions and daily usage for hosted mode. Tier and status
 * come from the entitlement resolver, not from Stripe. Stripe's REST API is called only to open
 * checkout and customer-portal sessions. Supabase, through a tenant-scoped client, supplies the
 * Stripe customer id and today's usage counts. GetUsageAsync calls GetSubscriptionAsync first, so
 * usage limits follow the entitlement-derived tier.
 */
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Services.Supabase;

namespace Belrorex.Bridge.Services.Billing;

/// <summary>
/// Stripe + Supabase backed subscription service for hosted bridge mode.
/// Uses Stripe API for billing operations, entitlements for subscription state
/// and Supabase for customer and usage lookups.
/// </summary>
public class StripeSubscriptionService : IStripeSubscriptionService
{
    private readonly HttpClient _stripeClient;
    private readonly ISupabaseClientFactory _supabaseClientFactory;
    private readonly Auth.TenantContext _tenant;
    private readonly ILogger<StripeSubscriptionService> _logger;
    private readonly IEntitlementSnapshotService _entitlementService;

    /// <summary>Tier usage limits.</summary>
    private static readonly Dictionary<string, long> TierLimits = new()
    {
        ["free"] = 100,
        ["trial"] = 1000,
        ["pro"] = 10000,
        ["enterprise"] = -1
    };

    public StripeSubscriptionService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ISupabaseClientFactory supabaseClientFactory,
        TenantContext tenant,
        IEntitlementSnapshotService entitlementService,
        ILogger<StripeSubscriptionService> logger)
    {
        _logger = logger;
        _supabaseClientFactory = supabaseClientFactory;
        _tenant = tenant;
        _entitlementService = entitlementService;
        // The named client gets the Stripe base address. It gets a bearer Authorization header
        // only when a non-blank secret key is configured; without a key, requests carry no
        // credentials.
        _stripeClient = httpClientFactory.CreateClient("Stripe");
        _stripeClient.BaseAddress = new Uri("https://api.stripe.com");
        var stripeKey = configuration["Stripe:SecretKey"] ?? "";
        if (!string.IsNullOrWhiteSpace(stripeKey))
            _stripeClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", stripeKey);
    }

    /// <summary>
    /// A new user-scoped client is built on each call, bound to the tenant injected at
    /// construction.
    /// </summary>
    private HttpClient GetSupabaseClient() => _supabaseClientFactory.CreateUserScopedClient(_tenant);

    public async Task<SubscriptionInfoResponse> GetSubscriptionAsync(string orgId)
    {
        // Entitlements are the authority: the first fact granting any
        // capability is the paid tier. enterprise is the platform grant;
        // any other grant surfaces as "pro".
        var entitlement = await _entitlementService.ResolveAsync(orgId);
        // hasPaid looks at the snapshot's combined capabilities, while paidFact is the first fact
        // that carries any, so trial detection and the end dates depend on fact order.
        var hasPaid = entitlement.Capabilities.Count > 0;
        var paidFact = entitlement.Facts.FirstOrDefault(f => f.Capabilities.Count > 0);
        // Order matters: enterprise wins even during a trial. Example: with no enterprise grant, a
        // first paying fact with status "past_due" gives "pro"; the same fact with status
        // "trialing" gives "trial".
        var tier = entitlement.Has("platform:enterprise") ? "enterprise"
            : paidFact?.Fact.Status == "trialing" ? "trial"
            : hasPaid ? "pro"
            : "free";

        // Trial and grace-period ends ride the fact itself.
        var fact = paidFact?.Fact;
        // Only trialing and past_due facts have a countdown; other statuses leave endsAt null and
        // DaysRemaining 0.
        DateTimeOffset? endsAt = fact?.Status == "trialing"
            ? fact.TrialEnd
            : fact?.Status == "past_due" ? fact.GracePeriodEnd : null;
        // Whole days are truncated and clamped: 2.9 days left gives 2, and an end already passed
        // gives 0.
        var daysRemaining = endsAt is null ? 0
            : Math.Max(0, (int)(endsAt.Value - DateTimeOffset.UtcNow).TotalDays);

        return new SubscriptionInfoResponse(
            Tier: tier,
            Status: fact?.Status ?? "none",
            AnnualBilling: fact?.Tier.EndsWith("-annual", StringComparison.Ordinal) == true,
            CptAddonActive: false,
            fact?.TrialEnd?.UtcDateTime,
            fact?.GracePeriodEnd?.UtcDateTime,
            DaysRemaining: daysRemaining);
    }

    public async Task<string> CreateCheckoutSessionAsync(string orgId, string priceId, string successUrl, string cancelUrl)
    {
        // Stripe's form encoding uses bracketed keys for nested fields. The org id goes out as
        // both client_reference_id and metadata[org_id], with one line item and a 14-day trial.
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["mode"] = "subscription",
            ["line_items[0][price]"] = priceId,
            ["line_items[0][quantity]"] = "1",
            ["success_url"] = successUrl,
            ["cancel_url"] = cancelUrl,
            ["client_reference_id"] = orgId,
            ["metadata[org_id]"] = orgId,
            ["subscription_data[trial_period_days]"] = "14"
        });

        var response = await _stripeClient.PostAsync("/v1/checkout/sessions", content);
        // A non-success status throws HttpRequestException before the body is read; on success the
        // session's url field is returned, or an empty string when it is null.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("url").GetString() ?? "";
    }

    public async Task<string> CreatePortalSessionAsync(string orgId, string returnUrl)
    {
        var supabase = GetSupabaseClient();
        // Fetches one subscription row for the current user, either tied to this workspace or with
        // no workspace, and reads only stripe_customer_id; a null user id becomes empty.
        var lookupResponse = await supabase.GetAsync(
            $"/rest/v1/subscriptions?user_id=eq.{Uri.EscapeDataString(_tenant.UserId ?? string.Empty)}&or=(workspace_id.eq.{Uri.EscapeDataString(orgId)},workspace_id.is.null)&select=stripe_customer_id&limit=1");
        var lookupJson = await lookupResponse.Content.ReadAsStringAsync();
        var subs = System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.JsonElement>>(lookupJson);
        var customerId = subs?.FirstOrDefault().GetProperty("stripe_customer_id").GetString();

        // Without a customer id no portal session is requested; the caller gets
        // InvalidOperationException instead.
        if (string.IsNullOrEmpty(customerId))
            throw new InvalidOperationException("No Stripe customer found for this organization");

        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["customer"] = customerId,
            ["return_url"] = returnUrl
        });

        var response = await _stripeClient.PostAsync("/v1/billing_portal/sessions", content);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("url").GetString() ?? "";
    }

    public async Task<UsageInfoResponse> GetUsageAsync(string orgId)
    {
        var sub = await GetSubscriptionAsync(orgId);

        // Query today's usage from Supabase
        var today = DateTime.UtcNow.Date;
        // Rows are filtered by today's UTC date at midnight, written in round-trip ("O") format,
        // so only the current day's period matches.
        var response = await GetSupabaseClient().GetAsync(
            $"/rest/v1/usage_metrics?org_id=eq.{Uri.EscapeDataString(orgId)}&period_start=eq.{today:O}" +
            $"&select=metric_type,count");

        var metrics = new Dictionary<string, UsageMetricResponse>();
        // A failed query is not treated as an error: the metrics stay empty and the defaults below
        // fill all three.
        if (response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadAsStringAsync();
            var rows = System.Text.Json.JsonSerializer.Deserialize<List<UsageRow>>(json, JsonOptions);
            foreach (var row in rows ?? [])
            {
                var limits = TierLimits.GetValueOrDefault(sub.Tier, 100);
                // A non-positive limit, such as enterprise's -1, reports 0 percent instead of
                // dividing. Example: a count of 250 against trial's 1000 gives 25.0.
                var pct = limits > 0 ? (double)row.Count / limits * 100 : 0;
                // A null metric type becomes "unknown"; repeated types overwrite each other,
                // keeping the last row.
                metrics[row.MetricType ?? "unknown"] = new UsageMetricResponse(row.Count, limits, Math.Round(pct, 1));
            }
        }

        // Fill defaults
        foreach (var type in new[] { "messages_generated", "ai_tokens_used", "api_calls" })
        {
            // Ensures the three standard metrics are always present, at zero and with the tier's
            // limit.
            if (!metrics.ContainsKey(type))
            {
                var limits = TierLimits.GetValueOrDefault(sub.Tier, 100);
                metrics[type] = new UsageMetricResponse(0, limits, 0);
            }
        }

        return new UsageInfoResponse(metrics, sub.Tier);
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
    };

    private record UsageRow
    {
        [System.Text.Json.Serialization.JsonPropertyName("metric_type")]
        public string? MetricType { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("count")]
        public long Count { get; init; }
    }
}
