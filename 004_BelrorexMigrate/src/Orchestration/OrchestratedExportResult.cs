namespace Belrorex.Migrate.Orchestration;

using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Reconciliation;

/// <summary>
/// Summary of an orchestrated export run (bulk export plus optional post-processing).
/// </summary>
/// <param name="ExportResult">Result metadata from the bulk export.</param>
/// <param name="ReconciliationReport">Parsed reconciliation report.</param>
/// <param name="ReconciliationPath">Path to the reconciliation report.</param>
/// <param name="CheckpointPath">Path to the checkpoint file used by this run.</param>
public sealed record OrchestratedExportResult(
    ExportResult ExportResult,
    ReconciliationReport ReconciliationReport,
    string ReconciliationPath,
    string? CheckpointPath);
