using Belrorex.Loft.Intelligence.Cloud.Models;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Defense-in-depth PHI validator that runs on the server side.
/// If client-side de-identification fails and PHI reaches the server, this catches it.
/// </summary>
public interface IServerPhiValidator
{
    /// <summary>
    /// Validates a telemetry batch for PHI content.
    /// Checks all string fields against known PHI patterns.
    /// </summary>
    /// <param name="batch">The telemetry batch to validate.</param>
    /// <returns>True if no PHI detected. False if PHI found (batch should be rejected).</returns>
    bool ValidateBatch(TelemetryBatchPayload batch);

    /// <summary>
    /// Gets a list of field paths that contain detected PHI.
    /// </summary>
    /// <param name="batch">The telemetry batch to scan.</param>
    /// <returns>List of field paths containing PHI.</returns>
    IReadOnlyList<string> GetDetectedPatterns(TelemetryBatchPayload batch);
}
