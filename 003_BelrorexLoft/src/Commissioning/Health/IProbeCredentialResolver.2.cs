namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// Resolves a commission's credential handle into a real Authorization header for
/// THIS pass (T-226). The token is the caller's to inject into each outgoing
/// request and nothing more.
/// </summary>
public interface IProbeCredentialResolver
{
    /// <summary>
    /// The resolved header belongs to this pass only; callers inject it per request and must not
    /// keep it.
    /// </summary>
    Task<ProbeCredentialResolution> ResolveAsync(LoftCommission commission, CancellationToken ct = default);
}
