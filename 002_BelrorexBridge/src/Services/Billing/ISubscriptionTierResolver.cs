namespace Belrorex.Bridge.Services.Billing;

/// <summary>
/// Resolves an organisation's entitlement snapshot and the tier string derived from it.
/// </summary>
public interface ISubscriptionTierResolver
{
    /// <summary>The organisation's snapshot, or null when it cannot be resolved.</summary>
    Task<EntitlementSnapshot?> ResolveEntitlementAsync(string orgId, CancellationToken ct = default);

    /// <summary>"enterprise", "pro" or "free", or null when the snapshot cannot be resolved.</summary>
    Task<string?> ResolveTierAsync(string orgId, CancellationToken ct = default);

    /// <summary>Drops anything held for the organisation.</summary>
    void Invalidate(string orgId);
}
