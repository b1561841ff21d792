/*
 * Resolves an opaque reference id to an Azure Key Vault descriptor that is stored in a local JSON
 * file whose path comes from configuration. LoadAsync checks, in order, that customer-vault mode
 * is enabled, that the file exists and that it has owner-only permission bits. Only then does it
 * read the file with camelCase property names and look up the reference. Every failure is returned
 * as a coded Result rather than thrown, except cancellation and exception types not listed in the
 * catch.
 */
using System.Text.Json;

namespace Belrorex.Bridge.Services.LumenAdmin;

public sealed record LumenCredentialDescriptorDocument
{
    public int ContractVersion { get; init; } = 1;

    public Dictionary<string, AzureKeyVaultCredentialDescriptor> References { get; init; } = new(StringComparer.Ordinal);
}

public sealed class LumenCredentialDescriptorStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly Belrorex.Bridge.Configuration.LumenCredentialConfiguration _configuration;

    public LumenCredentialDescriptorStore(Belrorex.Bridge.Configuration.LumenCredentialConfiguration configuration) =>
        _configuration = configuration;

    /// <summary>
    /// The path is resolved again on each access, and LoadAsync reads it several times.
    /// </summary>
    public string Path => _configuration.ResolveDescriptorPath();

    public async Task<Belrorex.Core.Result<AzureKeyVaultCredentialDescriptor>> LoadAsync(string referenceId, CancellationToken cancellationToken = default)
    {
        if (!_configuration.CustomerVaultEnabled) return Belrorex.Core.Result<AzureKeyVaultCredentialDescriptor>.Failure(Belrorex.Core.Error.Create("CUSTODY_MODE_DISABLED", "Customer-vault credential resolution is disabled on this Bridge."));
        if (!File.Exists(Path)) return Belrorex.Core.Result<AzureKeyVaultCredentialDescriptor>.Failure(Belrorex.Core.Error.Create("CREDENTIAL_REFERENCE_INVALID", "The private customer-vault descriptor is not provisioned."));
        if (!OwnerOnly(Path)) return Belrorex.Core.Result<AzureKeyVaultCredentialDescriptor>.Failure(Belrorex.Core.Error.Create("CREDENTIAL_REFERENCE_INVALID", "The private customer-vault descriptor does not have owner-only permissions."));
        try
        {
            var json = await File.ReadAllTextAsync(Path, cancellationToken);
            var document = JsonSerializer.Deserialize<LumenCredentialDescriptorDocument>(json, JsonOptions);
            // A JSON literal null, a contract version other than 1 and an unknown id all give the
            // same not-registered error.
            if (document?.ContractVersion != 1 || !document.References.TryGetValue(referenceId, out var descriptor))
                return Belrorex.Core.Result<AzureKeyVaultCredentialDescriptor>.Failure(Belrorex.Core.Error.Create("CREDENTIAL_REFERENCE_INVALID", "The opaque credential reference is not registered on this device."));
            return Belrorex.Core.Result<AzureKeyVaultCredentialDescriptor>.Success(descriptor);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Belrorex.Core.Result<AzureKeyVaultCredentialDescriptor>.Failure(Belrorex.Core.Error.Create("CREDENTIAL_REFERENCE_INVALID", "The private customer-vault descriptor could not be read."));
        }
    }

    /// <summary>
    /// On Windows this always passes without inspecting ACLs. Elsewhere owner bits are
    /// unconstrained and any group or other bit fails the check: mode 0600 passes, while 0640 fails
    /// because GroupRead is set.
    /// </summary>
    private static bool OwnerOnly(string path)
    {
        if (OperatingSystem.IsWindows()) return true;
        try
        {
            var mode = File.GetUnixFileMode(path);
            const UnixFileMode forbidden = UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;
            return (mode & forbidden) == 0;
        }
        catch (PlatformNotSupportedException) { return false; }
    }
}
