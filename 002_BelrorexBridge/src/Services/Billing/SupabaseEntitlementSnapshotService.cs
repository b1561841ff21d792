using System.Text.Json;
using System.Text.Json.Serialization;
using Belrorex.Bridge.Services.Supabase;

namespace Belrorex.Bridge.Services.Billing;

/// <summary>
/// Cloud entitlements: reads the workspace's subscription rows from Supabase
/// (<c>/rest/v1/subscriptions</c>, service-role client) and evaluates them with the
/// <see cref="EntitlementCapabilityContract"/> for the configured Stripe environment
/// (<c>Stripe:Environment</c>, default "development_uat"). A failed read gives the empty snapshot.
/// </summary>
public sealed class SupabaseEntitlementSnapshotService : IEntitlementSnapshotService
{
    private const string Columns =
        "product,tier,status,quantity,trial_end,grace_period_end,catalog_version,catalog_digest," +
        "stripe_environment,refund_disposition,dispute_disposition,entitlement_revoked_at";

    private readonly ISupabaseClientFactory _clients;
    private readonly EntitlementCapabilityContract _contract;
    private readonly string _environment;
    private readonly ILogger<SupabaseEntitlementSnapshotService> _logger;

    public SupabaseEntitlementSnapshotService(
        ISupabaseClientFactory clients,
        EntitlementCapabilityContract contract,
        IConfiguration configuration,
        ILogger<SupabaseEntitlementSnapshotService> logger)
    {
        _clients = clients;
        _contract = contract;
        _environment = configuration["Stripe:Environment"] ?? "development_uat";
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<EntitlementSnapshot> ResolveAsync(string workspaceId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(workspaceId))
            return EntitlementSnapshot.Empty(_environment);

        var client = _clients.CreateServiceRoleClient();
        using var response = await client.GetAsync(
            $"/rest/v1/subscriptions?workspace_id=eq.{Uri.EscapeDataString(workspaceId)}&select={Columns}", ct);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Subscription lookup for workspace {WorkspaceId} failed with {Status}",
                workspaceId, (int)response.StatusCode);
            return EntitlementSnapshot.Empty(_environment);
        }

        var rows = await JsonSerializer.DeserializeAsync<List<SubscriptionRow>>(
            await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct) ?? [];
        var facts = rows.Select(r => new SubscriptionEntitlementFact(
            r.Product ?? string.Empty, r.Tier ?? string.Empty, r.Status ?? string.Empty, r.Quantity,
            r.TrialEnd, r.GracePeriodEnd, r.CatalogVersion, r.CatalogDigest, r.StripeEnvironment,
            r.RefundDisposition, r.DisputeDisposition, r.EntitlementRevokedAt));
        return _contract.Evaluate(facts, _environment);
    }

    private sealed class SubscriptionRow
    {
        [JsonPropertyName("product")] public string? Product { get; set; }
        [JsonPropertyName("tier")] public string? Tier { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("quantity")] public int? Quantity { get; set; }
        [JsonPropertyName("trial_end")] public DateTimeOffset? TrialEnd { get; set; }
        [JsonPropertyName("grace_period_end")] public DateTimeOffset? GracePeriodEnd { get; set; }
        [JsonPropertyName("catalog_version")] public string? CatalogVersion { get; set; }
        [JsonPropertyName("catalog_digest")] public string? CatalogDigest { get; set; }
        [JsonPropertyName("stripe_environment")] public string? StripeEnvironment { get; set; }
        [JsonPropertyName("refund_disposition")] public string? RefundDisposition { get; set; }
        [JsonPropertyName("dispute_disposition")] public string? DisputeDisposition { get; set; }
        [JsonPropertyName("entitlement_revoked_at")] public DateTimeOffset? EntitlementRevokedAt { get; set; }
    }
}
