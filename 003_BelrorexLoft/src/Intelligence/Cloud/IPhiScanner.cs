using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Scans telemetry content for potential PHI (Protected Health Information).
/// Defense-in-depth: de-identification should prevent PHI, but server scans as a second layer.
/// </summary>
public interface IPhiScanner
{
    /// <summary>
    /// Scans a single text value for PHI patterns.
    /// </summary>
    /// <param name="content">Text content to scan.</param>
    /// <returns>True if PHI is detected.</returns>
    bool ContainsPhi(string content);

    /// <summary>
    /// Scans all fields in a telemetry batch for PHI patterns.
    /// </summary>
    /// <param name="batch">The telemetry batch to scan.</param>
    /// <returns>List of fields containing detected PHI.</returns>
    IReadOnlyList<string> ScanBatch(TelemetryBatchPayload batch);
}
