using System;
using System.Collections.Generic;

namespace Belrorex.Loft.Intelligence.Products.Models;

/// <summary>
/// Represents the overall health status of the Belrorex network as aggregated from installation vouchers.
/// </summary>
public record NetworkHealthSummary
{
    /// <summary>
    /// The total number of successful installations recorded.
    /// </summary>
    public required int TotalInstallations { get; init; }

    /// <summary>
    /// Installations per vendor (e.g., "SAP": 40, "S4 Hana": 20).
    /// </summary>
    public required Dictionary<string, int> VendorBreakdown { get; init; }

    /// <summary>
    /// Number of active upgrade impact reports.
    /// </summary>
    public required int ActiveImpactReports { get; init; }

    /// <summary>
    /// Number of dialect deviations detected recently.
    /// </summary>
    public required int RecentDeviations { get; init; }

    /// <summary>
    /// Timestamp of the last successful aggregation.
    /// </summary>
    public required DateTime LastUpdated { get; init; }
}
