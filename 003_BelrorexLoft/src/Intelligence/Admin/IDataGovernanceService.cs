namespace Belrorex.Loft.Intelligence.Admin;

/// <summary>
/// Handles deletion and export of contributed telemetry data per GDPR/CCPA requirements.
/// </summary>
public interface IDataGovernanceService
{
    /// <summary>
    /// Requests deletion of all telemetry contributed by this installation.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Result with deletion confirmation.</returns>
    Task<DeletionResult> RequestDeletionAsync(CancellationToken ct = default);

    /// <summary>
    /// Exports all telemetry records contributed by this installation.
    /// </summary>
    /// <param name="outputPath">Path to write the export file.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Number of records exported and path to exported file.</returns>
    Task<ExportResult> ExportTelemetryAsync(string outputPath, CancellationToken ct = default);

    /// <summary>
    /// Gets the count of records this installation has contributed.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The number of contributed telemetry records.</returns>
    Task<int> GetContributedRecordCountAsync(CancellationToken ct = default);
}
