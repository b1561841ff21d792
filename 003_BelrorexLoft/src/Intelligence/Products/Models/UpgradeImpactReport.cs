using System;

namespace Belrorex.Loft.Intelligence.Products.Models;

/// <summary>
/// Represents a detected change in system behaviour after a vendor upgrade.
/// </summary>
public record UpgradeImpactReport
{
    /// <summary>
    /// Unique identifier for the impact report.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// The vendor whose system was upgraded (e.g., "SAP").
    /// </summary>
    public required string Vendor { get; init; }

    /// <summary>
    /// The vendor, product, and version before the upgrade (e.g., "SAP ECC 6.0").
    /// </summary>
    public required string PreviousVersion { get; init; }

    /// <summary>
    /// The vendor, product, and version after the upgrade (e.g., "SAP S/4HANA 2023").
    /// </summary>
    public required string CurrentVersion { get; init; }

    /// <summary>
    /// The MSEG/EKPO field that was affected (e.g., "MSEG-BWART").
    /// </summary>
    public required string AffectedField { get; init; }

    /// <summary>
    /// Description of the change (e.g., "Value pattern change").
    /// </summary>
    public required string ChangeType { get; init; }

    /// <summary>
    /// The value before the upgrade.
    /// </summary>
    public required double PreviousValue { get; init; }

    /// <summary>
    /// The value after the upgrade.
    /// </summary>
    public required double CurrentValue { get; init; }

    /// <summary>
    /// The estimated percentage of transactions affected by this change.
    /// </summary>
    public required double PercentageAffected { get; init; }

    /// <summary>
    /// Severity of the impact.
    /// </summary>
    public required ImpactSeverity Severity { get; init; }

    /// <summary>
    /// Recommended actions for the user.
    /// </summary>
    public required string RecommendedAction { get; init; }

    /// <summary>
    /// When the impact was first detected locally.
    /// </summary>
    public required DateTime FirstDetected { get; init; }

    /// <summary>
    /// Local ID of the upgrade event that triggered this report.
    /// </summary>
    public required string UpgradeEventId { get; init; }
}
