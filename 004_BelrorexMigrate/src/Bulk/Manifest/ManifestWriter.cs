namespace Belrorex.Migrate.Bulk.Manifest;

/// <summary>Writes an <see cref="ExportManifest"/> as <see cref="ManifestBuilder.ManifestName"/>.</summary>
public static class ManifestWriter
{
    /// <summary>
    /// Writes the manifest beside a temporary name first and then renames it into place, so a
    /// reader never sees a half-written manifest. Returns the manifest's full path.
    /// </summary>
    public static async Task<string> WriteAsync(ExportManifest manifest, string outputDirectory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        var path = Path.GetFullPath(Path.Combine(outputDirectory, ManifestBuilder.ManifestName));
        await AtomicJsonFile.WriteAsync(path, manifest, cancellationToken).ConfigureAwait(false);
        return path;
    }
}
