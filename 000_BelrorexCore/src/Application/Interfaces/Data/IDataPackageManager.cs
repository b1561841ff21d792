namespace Belrorex.Core.Application.Interfaces.Data;

/// <summary>Lists, installs and removes the companion data packages (local reference datasets).</summary>
public interface IDataPackageManager
{
    /// <summary>Every package on offer, installed or not, by name.</summary>
    Task<IReadOnlyList<PackageInfo>> ListPackagesAsync(CancellationToken cancellationToken = default);

    IReadOnlyList<BundleInfo> ListBundles();

    /// <summary>
    /// Installs a package (kept as installed when it already is). Fails for a name not on offer
    /// (DATA_PACKAGE_UNKNOWN) and for a licensed package whose licence was not accepted
    /// (LICENSE_NOT_ACCEPTED).
    /// </summary>
    Task<Result<DataPackageManifest>> InstallPackageAsync(string packageName, bool acceptLicense, CancellationToken cancellationToken = default);

    /// <summary>Removes an installed package; fails when it is unknown or not installed.</summary>
    Task<Result> RemovePackageAsync(string packageName, CancellationToken cancellationToken = default);
}
