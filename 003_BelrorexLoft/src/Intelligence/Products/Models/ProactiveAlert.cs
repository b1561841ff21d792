using System;

namespace Belrorex.Loft.Intelligence.Products.Models;

/// <summary>
/// Represents a network-wide anomaly detected from aggregated vouchers.
/// </summary>
public record ProactiveAlert
{
    /// <summary>
    /// Unique identifier for the alert.
    /// </summary>
    public required string AlertId { get; init; }

    /// <summary>
    /// Stable cross-installation fingerprint for this deviation class (from voucher deviation data).
    /// Used to match alerts to the local installation's deviations.
    /// </summary>
    public required string DeviationFingerprint { get; init; }

    /// <summary>
    /// The vendor affected.
    /// </summary>
    public required string Vendor { get; init; }

    /// <summary>
    /// The type of deviation.
    /// </summary>
    public required DeviationType DeviationType { get; init; }

    /// <summary>
    /// The field affected (e.g., "EBELN").
    /// </summary>
    public required string AffectedField { get; init; }

    /// <summary>
    /// Human-readable description of the anomaly.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// Percentage of network impacted by this anomaly.
    /// </summary>
    public required double NetworkPercentage { get; init; }

    /// <summary>
    /// True if we have observed this anomaly in our own local installations.
    /// </summary>
    public required bool SeenLocally { get; init; }

    /// <summary>
    /// The recommended solution.
    /// </summary>
    public required string RecommendedAction { get; init; }

    /// <summary>
    /// First time this anomaly was reported by the network.
    /// </summary>
    public required DateTime FirstObservedInNetwork { get; init; }

    /// <summary>
    /// Generation time of the alert.
    /// </summary>
    public required DateTime GeneratedAt { get; init; }

    /// <summary>
    /// True if the user has already acknowledged this alert.
    /// </summary>
    public bool Acknowledged { get; init; }
}
