namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Repository for remediation result persistence.
/// </summary>
/// <remarks>THREAD-SAFETY: Implementations SHOULD be thread-safe for concurrent access.</remarks>
public interface IRemediationRepository
{
    /// <summary>
    /// Initializes the repository, creating the database schema if needed.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves a new remediation result.
    /// </summary>
    Task SaveRemediationAsync(RemediationResult remediation, CancellationToken ct = default);

    /// <summary>
    /// Retrieves a remediation by its ID.
    /// </summary>
    Task<RemediationResult?> GetRemediationAsync(string remediationId, CancellationToken ct = default);

    /// <summary>
    /// Retrieves the most recent remediation for a fingerprint.
    /// </summary>
    Task<RemediationResult?> GetLatestForFingerprintAsync(string fingerprintKey, CancellationToken ct = default);

    /// <summary>
    /// Queries remediations with filtering and pagination.
    /// </summary>
    Task<IReadOnlyList<RemediationResult>> QueryRemediationsAsync(RemediationQuery query, CancellationToken ct = default);
}
