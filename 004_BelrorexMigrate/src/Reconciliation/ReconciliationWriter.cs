using System.Text.Json;

namespace Belrorex.Migrate.Reconciliation;

/// <summary>Writes a <see cref="ReconciliationReport"/> as <see cref="FileName"/> in the output directory.</summary>
public static class ReconciliationWriter
{
    /// <summary>Name of the report file inside the output directory.</summary>
    public const string FileName = "reconciliation.json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Writes the report under a temporary name, forces it to disk and renames it into place.
    /// Returns the report's full path.
    /// </summary>
    public static async Task<string> WriteAsync(ReconciliationReport report, string outputDirectory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        var path = Path.GetFullPath(Path.Combine(outputDirectory, FileName));
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, report, Options, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }

        File.Move(temporary, path, overwrite: true);
        return path;
    }
}
