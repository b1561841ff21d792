using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Core.Application.DTOs.Data;
using Belrorex.Core.Domain.Conformance.Readiness;
using Belrorex.Core.Infrastructure.Data;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Reads a commission's package graph from its named artifact context's installed packages: each HELD lock paired with the version
/// CURRENTLY INSTALLED for that package inside that same context.
/// </summary>
/// <remarks>
/// <para>
/// <b>The commission NAMES its context.</b> The lock carries only package id, version, SHA-256 content-id and source; the commission is
/// what binds those locks to a context, through <see cref="CommissionedAssertionSet.ArtifactContextRef"/>. Two contexts may both pin
/// <c>Belrorex.Core 1.0.4</c> while each holds a different version installed, so no single context's inventory answers for another - the
/// commission's named context is the only honest source.
/// </para>
/// <para>
/// <b>Read from the manifest on disk, nowhere else.</b> <c>manifest.json</c> in each directory under the context's packages root is
/// the sole authority on what a context holds; a directory without a readable manifest is skipped. A context the host has not
/// installed leaves no directory at all, and then there is no package graph to report.
/// </para>
/// </remarks>
public sealed class InstalledArtifactContextPackageReader : IDriftPackageContextReader
{
    /// <summary>
    /// Manifest property names match regardless of their case.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly ILogger<InstalledArtifactContextPackageReader> _logger;
    private readonly string _rootDirectory;

    public InstalledArtifactContextPackageReader(
        ILogger<InstalledArtifactContextPackageReader> logger,
        string? rootDirectory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _rootDirectory = rootDirectory ?? ArtifactContextPaths.ResolveRootDirectory();
    }

    public PackageContextObservation? Read(LoftCommission commission)
    {
        ArgumentNullException.ThrowIfNull(commission);

        var artifact = commission.Artifact;
        // With no locks there is nothing to compare the installed packages against, so this
        // returns no observation rather than an empty one.
        if (artifact.PackageLocks.Count == 0)
        {
            return null;
        }

        var contextRef = artifact.ArtifactContextRef;
        // The context id becomes a segment of a path under the root, so an id that fails this
        // check is never joined into a path.
        if (!ArtifactContextPaths.IsValidContextId(contextRef))
        {
            _logger.LogWarning(
                "Commissioning {CommissionId} names artifact context '{ContextRef}', which is not a path-safe context id; no package graph was read.",
                commission.CommissionId, contextRef);
            return null;
        }

        var packagesRoot = ArtifactContextPaths.PackagesRoot(_rootDirectory, contextRef);
        if (!Directory.Exists(packagesRoot))
        {
            _logger.LogDebug(
                "No artifact context installed at {PackagesRoot} for commissioning {CommissionId}; this deployment has no package graph to report.",
                packagesRoot, commission.CommissionId);
            return null;
        }

        List<string> versionDirectories;
        try
        {
            // Ordinal ordering makes the walk independent of file system order. If two directories
            // hold the same package and version, the stable sort below keeps the ordinal-first
            // directory.
            versionDirectories = Directory.EnumerateDirectories(packagesRoot)
                .OrderBy(directory => directory, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                "Could not enumerate {PackagesRoot} for commissioning {CommissionId}: {Error}. No package graph was read.",
                packagesRoot, commission.CommissionId, ex.Message);
            return null;
        }

        // Package ids match case-insensitively, while versions are compared ordinally.
        var commissionedPackageIds = commission.Artifact.PackageLocks
            .Select(lockEntry => lockEntry.PackageId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var candidates = new List<(PackageManifest Manifest, string Directory)>();
        var anyManifestRead = false;
        foreach (var versionDirectory in versionDirectories)
        {
            var manifest = ReadManifest(versionDirectory);
            if (manifest is null)
            {
                continue;
            }

            // A readable manifest for an unlocked package still counts here, so the observation
            // can carry zero installed locks.
            anyManifestRead = true;
            if (commissionedPackageIds.Contains(manifest.Name))
            {
                candidates.Add((manifest, versionDirectory));
            }
        }

        // With no readable manifest, this context looks the same as one that was never installed.
        if (!anyManifestRead)
        {
            _logger.LogDebug(
                "Artifact context '{ContextRef}' at {PackagesRoot} holds no readable package manifest; reporting no graph rather than an empty one.",
                contextRef, packagesRoot);
            return null;
        }

        var installedLocks = new List<ArtifactLock>();
        // Locks whose ids differ only in case fall into one group, and each group contributes at
        // most one installed lock.
        foreach (var commissioned in commission.Artifact.PackageLocks.GroupBy(l => l.PackageId, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            var commissionedVersions = commissioned
                .Select(lockEntry => lockEntry.Version)
                .ToHashSet(StringComparer.Ordinal);
            var forPackage = candidates
                .Where(candidate => string.Equals(candidate.Manifest.Name, commissioned.Key, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (forPackage.Count == 0)
            {
                // A locked package with no installed directory is left out of the observation.
                continue;
            }

            // An installed version the commission locks is preferred; otherwise the ordinally
            // lowest version wins. The comparison is ordinal, not semantic, so 1.0.10 sorts before
            // 1.0.9.
            var installedWinner = forPackage
                .OrderByDescending(candidate => commissionedVersions.Contains(candidate.Manifest.Version))
                .ThenBy(candidate => candidate.Manifest.Version, StringComparer.Ordinal)
                .First();

            var digest = ArtifactPackageDigest.Compute(installedWinner.Directory);
            // A single failed digest drops the whole observation instead of reporting a partial
            // graph.
            if (!digest.IsSuccess)
            {
                _logger.LogWarning(
                    "Could not compute the content-id of {PackageId} {Version} at {Directory} for commissioning {CommissionId}: {Error}. No package graph was read.",
                    installedWinner.Manifest.Name, installedWinner.Manifest.Version, installedWinner.Directory,
                    commission.CommissionId, digest.Error.Message);
                return null;
            }

            installedLocks.Add(new ArtifactLock
            {
                PackageId = installedWinner.Manifest.Name,
                Version = installedWinner.Manifest.Version,
                Sha256 = digest.Value,
                Source = installedWinner.Manifest.Source,
                License = string.IsNullOrEmpty(installedWinner.Manifest.License) ? null : installedWinner.Manifest.License
            });
        }

        // Sorting by id, then version, keeps the output identical across runs.
        return new PackageContextObservation
        {
            InstalledLocks = installedLocks
                .OrderBy(l => l.PackageId, StringComparer.Ordinal)
                .ThenBy(l => l.Version, StringComparer.Ordinal)
                .ToList()
        };
    }

    private static PackageManifest? ReadManifest(string packageDirectory)
    {
        var file = Path.Combine(packageDirectory, "manifest.json");
        if (!File.Exists(file))
        {
            return null;
        }

        try
        {
            // A manifest containing only a JSON null deserializes to null and is skipped like a
            // missing one.
            return JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(file), ManifestJsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
