using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Analyzes upgrade impact by comparing previous and current crowd-sourced vendor
/// profiles. Detects behavior changes and queues impact reports for the site's
/// connected vendors when a profile upgrade is applied.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access without
/// external synchronization.
/// </remarks>
public interface IUpgradeImpactAnalyzer
{
    /// <summary>
    /// Compares two profile versions, computes a diff report, and queues impact
    /// reports if the upgrade affects codes used by the site's local interfaces.
    /// </summary>
    /// <param name="previousVersion">The currently cached profile version.</param>
    /// <param name="currentVersion">The newly received profile version.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<UpgradeImpactReport>> AnalyzeProfileDiffAsync(
        CrowdSourcedVendorProfile previousVersion,
        CrowdSourcedVendorProfile currentVersion,
        CancellationToken ct = default);

    /// <summary>
    /// Gets all active (not yet dismissed) impact reports, optionally filtered.
    /// </summary>
    /// <param name="vendor">Optional vendor filter.</param>
    /// <param name="minSeverity">Optional minimum severity filter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<UpgradeImpactReport>> GetActiveReportsAsync(
        string? vendor = null,
        ImpactSeverity? minSeverity = null,
        CancellationToken ct = default);
}
