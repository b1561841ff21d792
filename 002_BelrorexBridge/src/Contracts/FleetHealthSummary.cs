/*
 * Immutable record of interface counts by health state, plus 24-hour message volume, error rate
 * and mean processing time; every member must be set.
 */
namespace Belrorex.Bridge.Contracts;

public record FleetHealthSummary
{
    public required int TotalInterfaces { get; init; }
    public required int HealthyInterfaces { get; init; }
    public required int DegradedInterfaces { get; init; }
    public required int DownInterfaces { get; init; }
    public required long TotalMessages24h { get; init; }
    public required double OverallErrorRate { get; init; }
    public required double AvgProcessingMs { get; init; }
}
