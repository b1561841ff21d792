namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>Reads a dependency's credential from the secure store by its key.</summary>
public interface IDependencyCredentialReader
{
    /// <summary>
    /// The key names a secure-store entry; the resolution, not an exception, carries an unreadable
    /// credential.
    /// </summary>
    Task<DependencyCredentialResolution> ReadAsync(string secureStoreKey, CancellationToken cancellationToken = default);
}
