/*
 * Wraps another entitlement resolver: the inner snapshot is always resolved first, and when the
 * beta flag is on its BetaCapabilities are replaced by one fixed capability set; when it is off,
 * the inner result passes through untouched.
 */
namespace Belrorex.Bridge.Services.Billing;

public sealed class FreePublicBetaEntitlementSnapshotService : IEntitlementSnapshotService
{
    private readonly IEntitlementSnapshotService _paid;
    private readonly FreePublicBetaOptions _options;

    public FreePublicBetaEntitlementSnapshotService(
        IEntitlementSnapshotService paid,
        FreePublicBetaOptions options)
    {
        _paid = paid;
        _options = options;
    }

    /// <summary>
    /// A shared, ordinal (case-sensitive) set handed to every snapshot while the beta is enabled.
    /// </summary>
    public static IReadOnlySet<string> Grant { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "flock:pro", "conform:recurring", "loft:monitor", "migrate:commercial",
    };

    public async Task<EntitlementSnapshot> ResolveAsync(
        string workspaceId, CancellationToken ct = default)
    {
        var paid = await _paid.ResolveAsync(workspaceId, ct);
        if (!_options.Enabled)
            return paid;

        return paid with { BetaCapabilities = Grant };
    }
}
