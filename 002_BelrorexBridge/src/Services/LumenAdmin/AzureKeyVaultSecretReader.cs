/*
 * Fetches one pinned version of a customer secret from Azure Key Vault and returns either the
 * secret material or a coded error. ReadAsync first asks BuildIdentity for a TokenCredential.
 * BuildIdentity picks a managed, workload or certificate identity from the descriptor's mode, and
 * the certificate case goes through CertificateIdentity. The credential is then used with a
 * SecretClient, and each known failure is mapped to a fixed error code. Identity, network and
 * argument failures all share the same generic detail text.
 */
using System.Security.Cryptography.X509Certificates;
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Belrorex.Core;

namespace Belrorex.Bridge.Services.LumenAdmin;

public sealed class AzureKeyVaultSecretReader : IAzureKeyVaultSecretReader
{
    public async Task<Result<AzureVaultSecretMaterial>> ReadAsync(
        AzureKeyVaultCredentialDescriptor descriptor, string version, CancellationToken cancellationToken = default)
    {
        var identity = BuildIdentity(descriptor.Identity);
        // A blank version is rejected before any network call, so the vault's latest version is
        // never fetched implicitly. An identity failure is reported with the generic redacted
        // error, not its own code.
        if (identity.IsFailure || string.IsNullOrWhiteSpace(version)) return Failed(Error.Create("VAULT_PROVIDER_UNAVAILABLE", "Customer vault credential retrieval failed.", "redacted"));
        try
        {
            var client = new SecretClient(new Uri(descriptor.VaultUri), identity.Value!);
            // Passing the version explicitly makes the vault return exactly that version, which is
            // echoed back in the material below.
            var result = await client.GetSecretAsync(descriptor.SecretName, version, cancellationToken);
            var material = new AzureVaultSecretMaterial { Secret = result.Value.Value, Version = result.Value.Properties.Version };
            return Result<AzureVaultSecretMaterial>.Success(material);
        }
        catch (RequestFailedException ex) when (ex.Status == 401 || ex.Status == 403)
        {
            return Failed(Error.Create("VAULT_AUTHORIZATION_FAILED", "Customer vault authorization failed.", ex.Status.ToString()));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Failed(Error.Create("VAULT_PROVIDER_UNAVAILABLE", "Customer vault credential retrieval was cancelled.", "cancelled"));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or RequestFailedException or System.Net.Http.HttpRequestException or AggregateException)
        {
            return Failed(Error.Create("VAULT_PROVIDER_UNAVAILABLE", "Customer vault credential retrieval failed.", "redacted"));
        }
    }

    private static Result<AzureVaultSecretMaterial> Failed(Error error) => Result<AzureVaultSecretMaterial>.Failure(error);

    private static Result<TokenCredential> BuildIdentity(AzureKeyVaultIdentityDescriptor descriptor)
    {
        try
        {
            // Arms are checked top to bottom with exact, case-sensitive mode strings. A managed
            // identity with a non-blank client id becomes user-assigned, otherwise
            // system-assigned. A workload identity needs tenant, client and token path, and its
            // path has environment variables expanded and is then made absolute against the
            // current directory. A certificate identity needs tenant, client and thumbprint. Any
            // other mode, or an incomplete one, falls to the failure arm.
            return descriptor.Mode switch
            {
                "managed-identity" when !string.IsNullOrWhiteSpace(descriptor.ClientId) => Result<TokenCredential>.Success(new ManagedIdentityCredential(
                    ManagedIdentityId.FromUserAssignedClientId(descriptor.ClientId))),
                "managed-identity" => Result<TokenCredential>.Success(new ManagedIdentityCredential(ManagedIdentityId.SystemAssigned)),
                "workload-identity" when Complete(descriptor.TenantId, descriptor.ClientId, descriptor.TokenFilePath) => Result<TokenCredential>.Success(
                    new WorkloadIdentityCredential(new WorkloadIdentityCredentialOptions
                    {
                        TenantId = descriptor.TenantId,
                        ClientId = descriptor.ClientId,
                        TokenFilePath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(descriptor.TokenFilePath!))
                    })),
                "certificate" when Complete(descriptor.TenantId, descriptor.ClientId, descriptor.CertificateThumbprint) => CertificateIdentity(descriptor),
                _ => Result<TokenCredential>.Failure(Error.Create("VAULT_IDENTITY_UNAVAILABLE", "The Azure Key Vault descriptor must select one complete managed, workload, or certificate identity."))
            };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException)
        {
            return Result<TokenCredential>.Failure(Error.Create("VAULT_IDENTITY_UNAVAILABLE", "The configured Azure workload identity is unavailable."));
        }
    }

    private static Result<TokenCredential> CertificateIdentity(AzureKeyVaultIdentityDescriptor descriptor)
    {
        // Only the exact strings "local-machine" and "current-user" are accepted; an explicit null
        // or any other text yields no location and fails below.
        var location = descriptor.CertificateStoreLocation == "local-machine" ? StoreLocation.LocalMachine :
            descriptor.CertificateStoreLocation == "current-user" ? StoreLocation.CurrentUser : (StoreLocation?)null;
        if (location is null) return Result<TokenCredential>.Failure(Error.Create("VAULT_IDENTITY_UNAVAILABLE", "The certificate store location is invalid."));
        using var store = new X509Store(StoreName.My, location.Value);
        // OpenExistingOnly keeps a missing store from being created; the open fails instead.
        store.Open(OpenFlags.OpenExistingOnly);
        // With validOnly false the search skips chain validation. The filter below picks the first
        // match that has a private key and whose NotAfter is still in the future.
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, descriptor.CertificateThumbprint!, validOnly: false);
        var certificate = matches.OfType<X509Certificate2>().FirstOrDefault(candidate =>
            candidate.HasPrivateKey && DateTimeOffset.UtcNow < candidate.NotAfter);
        return certificate is null
            ? Result<TokenCredential>.Failure(Error.Create("VAULT_IDENTITY_UNAVAILABLE", "The configured OS certificate identity is unavailable."))
            : Result<TokenCredential>.Success(new ClientCertificateCredential(descriptor.TenantId!, descriptor.ClientId!, certificate));
    }

    /// <summary>
    /// Returns true only when every argument is non-blank; with zero arguments All yields true.
    /// </summary>
    private static bool Complete(params string?[] values) => values.All(value => !string.IsNullOrWhiteSpace(value));
}

public sealed record AzureKeyVaultCredentialDescriptor
{
    public required string Kind { get; init; }
    public required string ProviderId { get; init; }
    public required string TenantId { get; init; }
    public string? WorkspaceId { get; init; }
    public required string DeviceId { get; init; }
    public required string VaultUri { get; init; }
    public required string SecretName { get; init; }
    public required AzureKeyVaultIdentityDescriptor Identity { get; init; }
    /// <summary>
    /// Defaults to an empty list when the property is omitted, so readers get no null in that case.
    /// </summary>
    public IReadOnlyList<string> RevokedVersions { get; init; } = Array.Empty<string>();
}

public sealed record AzureKeyVaultIdentityDescriptor
{
    public required string Mode { get; init; }
    public string? TenantId { get; init; }
    public string? ClientId { get; init; }
    public string? TokenFilePath { get; init; }
    public string? CertificateThumbprint { get; init; }
    /// <summary>
    /// When omitted this defaults to the current-user store in CertificateIdentity.
    /// </summary>
    public string? CertificateStoreLocation { get; init; } = "current-user";
}
