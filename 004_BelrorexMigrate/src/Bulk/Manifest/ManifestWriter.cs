using System.Text.Json;

namespace Belrorex.Migrate.Bulk.Manifest;

/// <summary>Writes an <see cref="ExportManifest"/> as <see cref="ManifestBuilder.ManifestName"/>.</summary>
public static class ManifestWriter
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Writes the manifest beside a temporary name first and then renames it into place, so a
    /// reader never sees a half-written manifest. Returns the manifest's full path.
    /// </summary>
    public static async Task<string> WriteAsync(ExportManifest manifest, string outputDirectory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        var path = Path.GetFullPath(Path.Combine(outputDirectory, ManifestBuilder.ManifestName));
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, manifest, Options, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporary, path, overwrite: true);
        return path;
    }
}
