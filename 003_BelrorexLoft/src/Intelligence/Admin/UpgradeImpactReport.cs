/*
 * Immutable per-vendor-version impact report with counts, first and last observation times and a
 * list of changes.
 */
using System;
using System.Collections.Generic;

namespace Belrorex.Loft.Intelligence.Admin;

public record UpgradeImpactReport
{
    public string Id { get; init; } = string.Empty;
    public string Vendor { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to "Medium" when no severity is set.
    /// </summary>
    public string Severity { get; init; } = "Medium";
    public int AffectedInstallations { get; init; }
    public double AffectedPercentage { get; init; }
    public DateTime FirstObserved { get; init; }
    public DateTime LastObserved { get; init; }
    /// <summary>
    /// Empty array by default, never null unless assigned.
    /// </summary>
    public IReadOnlyList<UpgradeChange> Changes { get; init; } = Array.Empty<UpgradeChange>();
    public string RecommendedAction { get; init; } = string.Empty;
    public string? HealingRuleTemplate { get; init; }
}
