/*
 * Input record for defining an SLA on one interface; any threshold left out keeps its initializer
 * default.
 */
namespace Belrorex.Bridge.Contracts;

public record CreateSlaRequest
{
    public Guid   InterfaceId         { get; init; }
    public double UptimeTargetPercent { get; init; } = 99.9;
    public double MaxErrorRatePercent { get; init; } = 5.0;
    public int    MinMessagesPerHour  { get; init; } = 0;
    public int    MaxProcessingMs     { get; init; } = 5000;
}
