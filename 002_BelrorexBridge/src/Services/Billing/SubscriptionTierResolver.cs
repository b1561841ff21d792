/*
 * Derives a workspace's tier string from its entitlement snapshot and turns resolution failures
 * into null, so callers can tell "unknown" apart from "free".
 */
using Microsoft.Extensions.Caching.Memory;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Auth;

namespace Belrorex.Bridge.Services.Billing;

/// <summary>
/// Resolves an organization's subscription tier from its entitlement snapshot.
/// </summary>
public sealed class SubscriptionTierResolver : ISubscriptionTierResolver
{
    private const string FreeTier = "free";

    private readonly IEntitlementSnapshotService _entitlementService;
    private readonly ILogger<SubscriptionTierResolver> _logger;

    public SubscriptionTierResolver(
        IEntitlementSnapshotService entitlementService,
        IMemoryCache _,
        ILogger<SubscriptionTierResolver> logger)
    {
        _entitlementService = entitlementService;
        _logger = logger;
    }

    public async Task<EntitlementSnapshot?> ResolveEntitlementAsync(
        string orgId,
        CancellationToken ct = default)
    {
        // Every exception from the resolver, including cancellation, is logged as a warning and
        // swallowed; the null return is the only failure signal.
        try
        {
            return await _entitlementService.ResolveAsync(orgId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Entitlement resolution for workspace {WorkspaceId} failed", orgId);
            return null;
        }
    }

    public async Task<string?> ResolveTierAsync(string orgId, CancellationToken ct = default)
    {
        // Entitlements are the single authority: enterprise -> enterprise,
        // any other grant -> pro, no grant -> free.
        var entitlement = await ResolveEntitlementAsync(orgId, ct);
        if (entitlement is null) return null;
        // Uses the same order as the hosted subscription service, minus the trial check:
        // enterprise first, then any capability as pro, otherwise free.
        if (entitlement.Has("platform:enterprise")) return "enterprise";
        return entitlement.Capabilities.Count > 0 ? "pro" : FreeTier;
    }

    public void Invalidate(string orgId)
    {
    }
}
