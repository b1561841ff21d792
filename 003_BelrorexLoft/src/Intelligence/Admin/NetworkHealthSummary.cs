/*
 * Immutable snapshot of network counts and per-vendor breakdown, set once via init.
 */
using System;
using System.Collections.Generic;

namespace Belrorex.Loft.Intelligence.Admin;

public record NetworkHealthSummary
{
    public int TotalInstallations { get; init; }
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<VendorBreakdown> VendorBreakdown { get; init; } = Array.Empty<VendorBreakdown>();
    public int ActiveImpactReports { get; init; }
    public int RecentDeviations { get; init; }
    public DateTime LastUpdated { get; init; }
}
