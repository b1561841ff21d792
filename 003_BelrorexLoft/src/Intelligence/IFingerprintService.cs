namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Service for fingerprint lifecycle management.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access.
/// The RecordDeviationAsync method may be called from RxNetTap processing threads while
/// management operations (query, suppress) are called from HTTP API threads.
/// </remarks>
public interface IFingerprintService
{
    /// <summary>
    /// Records a deviation, creating or updating a fingerprint.
    /// </summary>
    Task<(bool WasNew, DeviationFingerprint Fingerprint)> RecordDeviationAsync(
        ClassifiedDeviation deviation,
        string interfaceId,
        CancellationToken ct = default);

    /// <summary>
    /// Queries fingerprints.
    /// </summary>
    Task<IReadOnlyList<DeviationFingerprint>> GetFingerprintsAsync(
        FingerprintQuery query,
        CancellationToken ct = default);

    /// <summary>
    /// Closes fingerprints that haven't been seen in the specified duration.
    /// </summary>
    Task CloseInactiveFingerprintsAsync(
        TimeSpan inactivityThreshold,
        CancellationToken ct = default);

    /// <summary>
    /// Suppresses a fingerprint (prevents future promotion).
    /// </summary>
    Task SuppressFingerprintAsync(string fingerprintKey, CancellationToken ct = default);
}
