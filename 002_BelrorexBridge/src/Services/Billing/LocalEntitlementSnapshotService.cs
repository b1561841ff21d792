/*
 * Resolves entitlements from the current auth session rather than from the workspace: a valid
 * session's tier name goes through the contract's legacy mapping, and an invalid one yields an
 * empty snapshot.
 */
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Services.Billing;

/// <summary>
/// Local resolver that normalizes provider/key claims into the same
/// snapshot contract the hosted path uses.
/// </summary>
public sealed class LocalEntitlementSnapshotService : IEntitlementSnapshotService
{
    private readonly IAuthProvider _authProvider;
    private readonly EntitlementCapabilityContract _contract;

    public LocalEntitlementSnapshotService(
        IAuthProvider authProvider,
        EntitlementCapabilityContract contract)
    {
        _authProvider = authProvider;
        _contract = contract;
    }

    public async Task<EntitlementSnapshot> ResolveAsync(string workspaceId, CancellationToken ct = default)
    {
        var authResult = await _authProvider.ValidateAsync(ct);
        // Both branches tag the snapshot with the same "development_uat" label, so callers see one
        // source whether the session is valid or not.
        return authResult.IsValid
            ? _contract.EvaluateLegacyTier(authResult.Tier.ToString(), "development_uat")
            : EntitlementSnapshot.Empty("development_uat");
    }
}
