using Belrorex.Migrate.Bulk;

namespace Belrorex.Migrate.Reconciliation;

/// <summary>Writes a <see cref="ReconciliationReport"/> as <see cref="FileName"/> in the output directory.</summary>
public static class ReconciliationWriter
{
    /// <summary>Name of the report file inside the output directory.</summary>
    public const string FileName = "reconciliation.json";

    /// <summary>
    /// Writes the report under a temporary name, forces it to disk and renames it into place.
    /// Returns the report's full path.
    /// </summary>
    public static async Task<string> WriteAsync(ReconciliationReport report, string outputDirectory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        var path = Path.GetFullPath(Path.Combine(outputDirectory, FileName));
        await AtomicJsonFile.WriteAsync(path, report, cancellationToken).ConfigureAwait(false);
        return path;
    }
}
