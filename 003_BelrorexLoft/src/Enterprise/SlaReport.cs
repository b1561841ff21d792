/*
 * Immutable summary of SLA compliance for one interface over a From–To period, holding measured
 * metrics, a met flag per metric and the related breaches.
 */
namespace Belrorex.Loft.Enterprise;

/// <summary>
/// SLA compliance report for a given period.
/// </summary>
public record SlaReport
{
    public Guid InterfaceId { get; init; }
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public double ActualUptimePercent { get; init; }
    public double ActualErrorRatePercent { get; init; }
    public double AvgMessagesPerHour { get; init; }
    public double AvgProcessingMs { get; init; }
    public bool UptimeMet { get; init; }
    public bool ErrorRateMet { get; init; }
    public bool ThroughputMet { get; init; }
    public bool LatencyMet { get; init; }
    /// <summary>
    /// Stored as given; nothing here derives it from the four flags.
    /// </summary>
    public bool OverallCompliant { get; init; }
    /// <summary>
    /// Defaults to an empty list when not set.
    /// </summary>
    public IReadOnlyList<SlaBreach> Breaches { get; init; } = [];
}
