using Belrorex.Core;

namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>Reads one pinned version of a secret from the customer's Azure Key Vault.</summary>
public interface IAzureKeyVaultSecretReader
{
    /// <summary>The secret named by <paramref name="descriptor"/> at <paramref name="version"/>, read under the descriptor's identity.</summary>
    Task<Result<AzureVaultSecretMaterial>> ReadAsync(
        AzureKeyVaultCredentialDescriptor descriptor, string version, CancellationToken cancellationToken = default);
}
