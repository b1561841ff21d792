using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Scores validation rule accuracy across the intelligence network by comparing each
/// rule's false positive rate against the receiving vendor's known false positive
/// rate from crowd-sourced profiles.
/// </summary>
/// <remarks>
/// Thread-safety: Implementations MUST be thread-safe for concurrent access without
/// external synchronization.
/// </remarks>
public interface IValidationAccuracyScorer
{
    /// <summary>
    /// Computes accuracy scores for all known rules against a profile's false
    /// positive data, using the crowd-sourced + local threshold algorithm.
    /// </summary>
    /// <param name="profile">The crowd-sourced vendor profile to score against.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<ValidationAccuracyScore>> ComputeAccuracyAsync(
        CrowdSourcedVendorProfile profile,
        CancellationToken ct = default);

    /// <summary>
    /// Gets the most recently computed accuracy scores, optionally filtered.
    /// </summary>
    /// <param name="vendor">Optional vendor filter.</param>
    /// <param name="ruleId">Optional rule filter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<ValidationAccuracyScore>> GetScoresAsync(
        string? vendor = null,
        string? ruleId = null,
        CancellationToken ct = default);
}
