using System.Security.Cryptography;
using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.Data;

/// <summary>
/// <see cref="IDataPackageManager"/> over the package list shipped with the engine
/// (<c>data-packages.json</c>, embedded). A package installs from the reference data file it names:
/// its records are written to <c>&lt;folder&gt;/&lt;name&gt;/data.json</c> beside a
/// <c>manifest.json</c>; removing it deletes that folder.
/// </summary>
public sealed class DataPackageManager : IDataPackageManager
{
    private const string ManifestFile = "manifest.json";
    private const string DataFile = "data.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static readonly Lazy<CatalogFile> Catalog = new(Load);

    private readonly string _directory;

    /// <summary>Installs packages under <paramref name="directory"/>.</summary>
    public DataPackageManager(string directory) => _directory = directory;

    public async Task<IReadOnlyList<PackageInfo>> ListPackagesAsync(CancellationToken cancellationToken = default)
    {
        var packages = new List<PackageInfo>();
        foreach (var entry in Catalog.Value.Packages.OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            var manifest = await ReadManifestAsync(entry.Name, cancellationToken);
            packages.Add(new PackageInfo
            {
                Name = entry.Name,
                RequiresLicense = entry.RequiresLicense,
                DataType = entry.DataType,
                License = entry.License,
                Description = entry.Description,
                Version = manifest?.Version ?? entry.Version,
                Manifest = manifest,
            });
        }

        return packages;
    }

    public IReadOnlyList<BundleInfo> ListBundles() => Catalog.Value.Bundles;

    public async Task<Result<DataPackageManifest>> InstallPackageAsync(string packageName, bool acceptLicense, CancellationToken cancellationToken = default)
    {
        var entry = Find(packageName);
        if (entry is null) return Result<DataPackageManifest>.Failure(Unknown(packageName));

        if (entry.RequiresLicense && !acceptLicense)
        {
            return Result<DataPackageManifest>.Failure(Error.Create("LICENSE_NOT_ACCEPTED",
                $"'{entry.Name}' is licensed under {entry.License}; accept the licence to install it."));
        }

        if (await ReadManifestAsync(entry.Name, cancellationToken) is { } installed)
            return Result<DataPackageManifest>.Success(installed);

        using var document = await JsonDocument.ParseAsync(ReferenceDataJson.Open(entry.Source), cancellationToken: cancellationToken);
        var records = document.RootElement.EnumerateObject()
            .FirstOrDefault(p => string.Equals(p.Name, entry.Records, StringComparison.OrdinalIgnoreCase)).Value;
        if (records.ValueKind != JsonValueKind.Array)
        {
            return Result<DataPackageManifest>.Failure(Error.Create("DATA_PACKAGE_SOURCE_INVALID",
                $"The source of '{entry.Name}' holds no '{entry.Records}' records."));
        }

        var folder = Path.Combine(_directory, entry.Name);
        Directory.CreateDirectory(folder);
        var data = JsonSerializer.SerializeToUtf8Bytes(records, JsonOptions);
        await File.WriteAllBytesAsync(Path.Combine(folder, DataFile), data, cancellationToken);

        var manifest = new DataPackageManifest
        {
            Name = entry.Name,
            Version = entry.Version,
            RecordCount = records.GetArrayLength(),
            License = entry.License,
            Sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(),
            InstalledAt = DateTime.UtcNow,
        };
        await File.WriteAllTextAsync(Path.Combine(folder, ManifestFile), JsonSerializer.Serialize(manifest, JsonOptions), cancellationToken);
        return Result<DataPackageManifest>.Success(manifest);
    }

    public Task<Result> RemovePackageAsync(string packageName, CancellationToken cancellationToken = default)
    {
        var entry = Find(packageName);
        if (entry is null) return Task.FromResult(Result.Failure(Unknown(packageName)));

        var folder = Path.Combine(_directory, entry.Name);
        if (!File.Exists(Path.Combine(folder, ManifestFile)))
            return Task.FromResult(Result.Failure(Error.Create("DATA_PACKAGE_NOT_INSTALLED", $"'{entry.Name}' is not installed.")));

        Directory.Delete(folder, recursive: true);
        return Task.FromResult(Result.Success());
    }

    private async Task<DataPackageManifest?> ReadManifestAsync(string name, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_directory, name, ManifestFile);
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<DataPackageManifest>(stream, JsonOptions, cancellationToken);
    }

    private static PackageEntry? Find(string name) =>
        Catalog.Value.Packages.FirstOrDefault(p => string.Equals(p.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static Error Unknown(string name) =>
        Error.Create("DATA_PACKAGE_UNKNOWN",
            $"No data package is named '{name}'. Available: {string.Join(", ", Catalog.Value.Packages.Select(p => p.Name))}.");

    private static CatalogFile Load()
    {
        using var stream = ReferenceDataJson.Open("data-packages.json");
        return JsonSerializer.Deserialize<CatalogFile>(stream, ReferenceDataJson.Options)
            ?? throw new InvalidDataException("The data package list is empty.");
    }

    private sealed record PackageEntry(
        string Name, string DataType, string License, bool RequiresLicense, string Version, string? Description, string Source, string Records);

    private sealed record CatalogFile(List<PackageEntry> Packages, List<BundleInfo> Bundles);
}
