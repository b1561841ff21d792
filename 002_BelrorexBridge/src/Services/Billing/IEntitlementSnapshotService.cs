namespace Belrorex.Bridge.Services.Billing;

/// <summary>
/// Resolves the bounded capability snapshot a workspace is entitled to.
/// </summary>
public interface IEntitlementSnapshotService
{
    /// <summary>The workspace's entitlement snapshot.</summary>
    Task<EntitlementSnapshot> ResolveAsync(string workspaceId, CancellationToken ct = default);
}
