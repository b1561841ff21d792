using Belrorex.Core;
using Belrorex.Migrate.Bulk;

namespace Belrorex.Migrate.Orchestration;

/// <summary>Runs a bulk export with its lease, resume policy, checkpoint, de-identification and reconciliation report.</summary>
public interface IBulkExportOrchestrator
{
    /// <summary>Runs the export; refusals, cancellation and checkpoint defects come back as failed results.</summary>
    Task<Result<OrchestratedExportResult>> ExportAsync(
        ExportRequest request,
        OrchestratedExportOptions options,
        CancellationToken cancellationToken);
}
