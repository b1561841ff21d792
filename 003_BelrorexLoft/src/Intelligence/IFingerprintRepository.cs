namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Repository for deviation fingerprint persistence using SQLite.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access
/// without external synchronization. All methods may be called concurrently
/// from multiple Rx pipeline threads.
/// </remarks>
public interface IFingerprintRepository
{
    /// <summary>
    /// Initializes the repository, creating the database schema if needed.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves a new deviation fingerprint to the database.
    /// </summary>
    /// <remarks>
    /// Upsert: if a row with matching FingerprintKey exists, UPDATE it.
    /// Otherwise, INSERT new row. This prevents duplicate fingerprint records
    /// for the same deviation across different processing instances.
    /// </remarks>
    Task SaveFingerprintAsync(DeviationFingerprint fingerprint, CancellationToken ct = default);

    /// <summary>
    /// Retrieves a fingerprint by its key.
    /// </summary>
    /// <returns>The fingerprint if found, null otherwise.</returns>
    Task<DeviationFingerprint?> GetFingerprintAsync(string fingerprintKey, CancellationToken ct = default);

    /// <summary>
    /// Queries fingerprints with filtering, pagination, and sorting.
    /// </summary>
    Task<IReadOnlyList<DeviationFingerprint>> QueryFingerprintsAsync(
        FingerprintQuery query,
        CancellationToken ct = default);

    /// <summary>
    /// Increments the occurrence count for a fingerprint.
    /// </summary>
    /// <remarks>
    /// Updates last_seen to the specified time and increments occurrence_count by 1.
    /// Used for recurring fingerprint patterns.
    /// </remarks>
    Task IncrementOccurrenceCountAsync(string fingerprintKey, DateTime occurredAt, CancellationToken ct = default);

    /// <summary>
    /// Gets trend buckets (hourly occurrence counts) for a fingerprint.
    /// </summary>
    /// <param name="fingerprintKey">The fingerprint to query.</param>
    /// <param name="sinceUtc">Start of time window (UTC).</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<DeviationOccurrenceBucket>> GetOccurrenceTrendAsync(
        string fingerprintKey,
        DateTime sinceUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Closes inactive fingerprints that haven't been seen recently.
    /// </summary>
    /// <remarks>
    /// Fingerprints with state='active' and last_seen older than cutoff are
    /// changed to state='closed'. This cleanup runs periodically to prevent
    /// unbounded table growth.
    /// </remarks>
    Task CloseInactiveFingerprintsAsync(DateTime cutoffTime, CancellationToken ct = default);

    /// <summary>
    /// Suppresses a fingerprint (user-requested).
    /// </summary>
    Task SuppressFingerprintAsync(string fingerprintKey, CancellationToken ct = default);
}
