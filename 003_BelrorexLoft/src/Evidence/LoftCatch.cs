using System;

namespace Belrorex.Loft.Evidence;

/// <summary>
/// A single caught integration failure turned into auditable evidence.
/// </summary>
public record LoftCatch
{
    public required string CatchId { get; init; }
    public required DateTime Timestamp { get; init; }
    public required CatchCategory Category { get; init; }
    public required string Severity { get; init; } // INFO, WARNING, ERROR, CRITICAL
    public required int ErrorCount { get; init; }
    public required int WarningCount { get; init; }
    /// <summary>
    /// Whole cents held in a long, so sums avoid floating-point rounding.
    /// </summary>
    public required long EstimatedCostCents { get; init; }

    // Labor-cost bases.
    // EstimatedCostCents is UPSIDE: monetized breach / missed-diagnosis exposure.
    public CostBasis CostBasis { get; init; }
    /// <summary>
    /// When set, even to zero, this replaces EstimatedCostCents in HeadlineCostCents, while
    /// UpsideCostCents still reads the raw estimate.
    /// </summary>
    public long? LaborBasisCents { get; init; }         // outcome-validated founder-floor basis
    public long? LaborLoadedRateCents { get; init; }    // resolved, audit-stamped hourly rate
    public double? LaborTicketHours { get; init; }      // AnalystSim internal-SME SWAG — never the headline
    public double? LaborTraceHours { get; init; }       // LogForensics throttled trace clock — defensible basis

    /// <summary>The basis-aware remediation cost (the honest headline). When the founder floor
    /// is set it is the value a customer is offered; otherwise the raw upside exposure.</summary>
    public long HeadlineCostCents => LaborBasisCents ?? EstimatedCostCents;

    /// <summary>The upside-risk exposure (the defensible cost of not replacing the process)
    /// — always the raw monetized breach / missed-diagnosis figure.</summary>
    public long UpsideCostCents => EstimatedCostCents;
    public string? FilePath { get; init; }
    public string? MessageType { get; init; }
    public string? SendingApplication { get; init; }
    public string? RootCause { get; init; }
    public string? IncumbentPath { get; init; }

    // Detection-gap measurement
    public bool? AlertDidNotFire { get; init; }
    public DateTime? RealWorldDiscoveredAt { get; init; }

    /// <summary>
    /// Null until RealWorldDiscoveredAt is set. Subtraction ignores DateTime.Kind, so both times
    /// must share one kind. A 10:00 catch found at 14:30 gives 4h30m, and a discovery before the
    /// catch gives a negative span.
    /// </summary>
    public TimeSpan? TimeToDiscoveryDelta =>
        RealWorldDiscoveredAt.HasValue ? RealWorldDiscoveredAt.Value - Timestamp : null;
}
