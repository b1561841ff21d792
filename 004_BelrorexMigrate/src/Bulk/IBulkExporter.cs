using Belrorex.Core;

namespace Belrorex.Migrate.Bulk;

/// <summary>Reads the source views of a request, maps them to FHIR and writes the NDJSON export.</summary>
public interface IBulkExporter
{
    /// <summary>Runs the export; operational failures come back as a failed result.</summary>
    Task<Result<ExportResult>> ExportAsync(ExportRequest request, CancellationToken cancellationToken);
}
