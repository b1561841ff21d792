using System.Globalization;
using Belrorex.Migrate.Bulk.Writers;

namespace Belrorex.Migrate.Bulk.Manifest;

/// <summary>Builds the <see cref="ExportManifest"/> of a finished export.</summary>
public static class ManifestBuilder
{
    /// <summary>File name of the manifest inside the output directory.</summary>
    public const string ManifestName = "manifest.json";

    /// <summary>
    /// Lists every resource type that has lines on disk, by its file name relative to the output
    /// directory and its emitted count. A dry run writes no file, so its manifest lists no output.
    /// The request line names the exported types and the delta boundary, never the connection string.
    /// </summary>
    public static ExportManifest Build(
        ExportRequest request,
        DateTimeOffset transactionTime,
        IReadOnlyDictionary<string, ResourceExportSummary> perResource)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(perResource);

        var output = request.DryRun
            ? []
            : perResource
                .Where(static pair => pair.Value.ResourcesEmitted > 0)
                .OrderBy(static pair => pair.Key, StringComparer.Ordinal)
                .Select(static pair => new ManifestOutput(
                    pair.Key,
                    ResourceFileNamer.FileNameFor(pair.Key),
                    pair.Value.ResourcesEmitted))
                .ToArray();

        var kickOff = "$export?_type=" + string.Join(",", request.Resources);
        if (request.Since is { } since)
        {
            kickOff += "&_since=" + since.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
        }

        return new ExportManifest(transactionTime, kickOff, RequiresAccessToken: false, output, []);
    }
}
