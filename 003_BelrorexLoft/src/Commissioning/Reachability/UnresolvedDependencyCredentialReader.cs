namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Resolves no secure-store reference. No secure-store integration is registered, so every
/// secure-store handle reports that it cannot be resolved on this host.
/// </summary>
public sealed class UnresolvedDependencyCredentialReader : IDependencyCredentialReader
{
    /// <summary>
    /// This reader never returns a credential; every key gets an unresolved result that names the
    /// handle, not a secret.
    /// </summary>
    public Task<DependencyCredentialResolution> ReadAsync(string secureStoreKey, CancellationToken cancellationToken = default) =>
        Task.FromResult(DependencyCredentialResolution.Unresolved(
            $"No secure-store integration is registered, so the handle '{secureStoreKey}' cannot be resolved into a credential on this host."));
}
