namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Scorecard for a partner: per-interface message and error metrics plus
/// aggregate totals. Returned by GET /api/bridge/partners/{id}/scorecard.
/// </summary>
public record ScorecardResponse
{
    /// <summary>
    /// Required members must be set when the record is constructed. In .NET 8, System.Text.Json
    /// also fails deserialization when a required property is missing from the JSON.
    /// </summary>
    public required string PartnerId { get; init; }
    public required string PartnerName { get; init; }

    /// <summary>
    /// Per-interface message and error metrics.
    /// </summary>
    public required IReadOnlyList<PartnerScorecardItem> Interfaces { get; init; }

    /// <summary>
    /// Aggregate metrics across all interfaces.
    /// </summary>
    public required ScorecardMetrics Aggregate { get; init; }
}

/// <summary>
/// Per-interface metrics within a scorecard.
/// </summary>
public record PartnerScorecardItem
{
    public required string InterfaceId { get; init; }
    public required string InterfaceName { get; init; }
    public required long MessagesTotal { get; init; }
    /// <summary>
    /// Numerator of ErrorRate; for example, 3 failed out of 200 total gives an ErrorRate of 0.015.
    /// </summary>
    public required long MessagesFailed { get; init; }

    /// <summary>Error rate = MessagesFailed / MessagesTotal.</summary>
    public required double ErrorRate { get; init; }

    /// <summary>Whether the interface meets the SLA; null when not known.</summary>
    public bool? SlaCompliant { get; init; }
}

/// <summary>
/// Aggregate metrics across all partner interfaces.
/// </summary>
public record ScorecardMetrics
{
    public required long TotalMessages { get; init; }
    public required long TotalErrors { get; init; }

    /// <summary>Overall error rate across all interfaces.</summary>
    public required double OverallErrorRate { get; init; }

    /// <summary>Total number of interfaces.</summary>
    public required int InterfaceCount { get; init; }

    /// <summary>Count of interfaces meeting the SLA.</summary>
    public int SlaCompliantCount { get; init; }
}
