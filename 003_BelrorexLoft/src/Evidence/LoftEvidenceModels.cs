/*
 * Immutable records that carry a request's time window and optional filters, plus a cost estimate
 * whose labor fields are nullable.
 */
namespace Belrorex.Loft.Evidence;

public sealed record LoftEvidencePackRequest
{
    /// <summary>
    /// Defaults to seven days when the initializer omits it.
    /// </summary>
    public TimeSpan Window { get; init; } = TimeSpan.FromDays(7);

    public string? InterfacePath { get; init; }

    public string? PatientId { get; init; }
}

public sealed record LaborHours(double TicketHandlingHours, double EngineerTraceHours)
{
    /// <summary>
    /// Sums both parts, so 1.5 ticket hours and 2 trace hours give 3.5.
    /// </summary>
    public double TotalHours => TicketHandlingHours + EngineerTraceHours;
}

public sealed record CatchCostEstimate
{
    public required long AnchorCents { get; init; }

    public long? LaborCents { get; init; }

    public required CostBasis Basis { get; init; }

    public long? LaborLoadedRateCents { get; init; }

    public double? LaborTicketHours { get; init; }

    public double? LaborTraceHours { get; init; }
}
