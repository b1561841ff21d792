using Belrorex.Core;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Service for generating AI-powered remediation suggestions for deviation fingerprints.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access
/// without external synchronization.
/// </remarks>
public interface IRemediationService
{
    /// <summary>
    /// Generates remediation for a deviation fingerprint.
    /// </summary>
    Task<Result<RemediationResult>> GenerateRemediationAsync(
        DeviationFingerprint fingerprint,
        RemediationContext context,
        CancellationToken ct = default);

    /// <summary>
    /// Retrieves a remediation by its ID.
    /// </summary>
    Task<Result<RemediationResult>> GetRemediationAsync(
        string remediationId,
        CancellationToken ct = default);

    /// <summary>
    /// Queries remediations with filtering and pagination.
    /// </summary>
    Task<Result<IReadOnlyList<RemediationResult>>> GetRemediationsAsync(
        RemediationQuery query,
        CancellationToken ct = default);
}
