using System.Text.Json;
using Belrorex.Core;
using Belrorex.Core.Application.DTOs.Data;
using Belrorex.Core.Infrastructure.Data;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// The history of the packages installed in an artifact context: every package version directory
/// under the context's packages root whose <c>manifest.json</c> reads, oldest install first (by the
/// directory's creation time).
/// </summary>
public sealed class PackageHistoryService
{
    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _rootDirectory;

    public PackageHistoryService(string? rootDirectory = null) =>
        _rootDirectory = rootDirectory ?? ArtifactContextPaths.ResolveRootDirectory();

    /// <summary>
    /// The packages installed in <paramref name="contextId"/>; empty when the context holds none,
    /// a failure when the id is not a path-safe context id.
    /// </summary>
    public Result<IReadOnlyList<PackageHistoryEntry>> GetHistory(string contextId)
    {
        if (!ArtifactContextPaths.IsValidContextId(contextId))
            return Result.Failure<IReadOnlyList<PackageHistoryEntry>>(
                Error.Create("INVALID_CONTEXT", $"'{contextId}' is not a valid artifact context id."));

        var packagesRoot = ArtifactContextPaths.PackagesRoot(_rootDirectory, contextId);
        if (!Directory.Exists(packagesRoot))
            return Result.Success<IReadOnlyList<PackageHistoryEntry>>([]);

        var entries = new List<PackageHistoryEntry>();
        foreach (var directory in Directory.EnumerateDirectories(packagesRoot))
        {
            var manifestPath = Path.Combine(directory, "manifest.json");
            if (!File.Exists(manifestPath))
                continue;

            PackageManifest? manifest;
            try
            {
                manifest = JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(manifestPath), ManifestJsonOptions);
            }
            catch (JsonException)
            {
                continue;
            }

            if (manifest is not null)
                entries.Add(new PackageHistoryEntry(manifest, Directory.GetCreationTimeUtc(directory)));
        }

        IReadOnlyList<PackageHistoryEntry> history = entries
            .OrderBy(e => e.InstalledAt)
            .ThenBy(e => e.Manifest.Name, StringComparer.Ordinal)
            .ThenBy(e => e.Manifest.Version, StringComparer.Ordinal)
            .ToList();
        return Result.Success(history);
    }
}

/// <summary>One installed package version and when it was installed (UTC).</summary>
public sealed record PackageHistoryEntry(PackageManifest Manifest, DateTime InstalledAt);
