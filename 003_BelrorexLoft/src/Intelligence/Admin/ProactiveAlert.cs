/*
 * Immutable alert record whose values are fixed at construction through init-only properties.
 */
using System;

namespace Belrorex.Loft.Intelligence.Admin;

public record ProactiveAlert
{
    public string Id { get; init; } = string.Empty;
    public string FingerprintKey { get; init; } = string.Empty;
    public string Vendor { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public double NetworkPercentage { get; init; }
    public bool SeenLocally { get; init; }
    public string RecommendedAction { get; init; }
    /// <summary>
    /// Nullable and uninitialized, so it stays null when no template is given.
    /// </summary>
    public string? HealingRuleTemplate { get; init; }
    public DateTime DetectedAt { get; init; }
}
