namespace Belrorex.Loft.Services;

/// <summary>
/// A trading partner with its recent health, as the partner service lists it.
/// </summary>
public record TradingPartnerSummary
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? SendingApplication { get; init; }
    public string? SendingFacility { get; init; }
    public string? ReceivingApplication { get; init; }
    public string? ReceivingFacility { get; init; }
    public string? ContactEmail { get; init; }
    public string? ContactPhone { get; init; }

    /// <summary>Lower-case health status; "unknown" when no traffic has been seen.</summary>
    public string HealthStatus { get; init; } = "unknown";

    /// <summary>Error percentage over the health window.</summary>
    public double ErrorRate { get; init; }
    public long TotalMessages { get; init; }
    public DateTime? LastMessageAt { get; init; }
    public bool AutoDetected { get; init; }
    public DateTime CreatedAt { get; init; }
}
