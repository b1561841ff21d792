/*
 * Output record that mirrors an SlaDefinition: From copies each of its seven fields one-to-one,
 * with no defaults, rounding or conversion applied.
 */
using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Contracts;

public record SlaDefinitionResponse
{
    public Guid     Id                  { get; init; }
    public Guid     InterfaceId         { get; init; }
    public double   UptimeTargetPercent { get; init; }
    public double   MaxErrorRatePercent { get; init; }
    public int      MinMessagesPerHour  { get; init; }
    public int      MaxProcessingMs     { get; init; }
    public DateTime CreatedAt           { get; init; }

    /// <summary>
    /// There is no null check on d, so passing null throws a NullReferenceException as soon as d.Id
    /// is read.
    /// </summary>
    public static SlaDefinitionResponse From(SlaDefinition d) => new()
    {
        Id                  = d.Id,
        InterfaceId         = d.InterfaceId,
        UptimeTargetPercent = d.UptimeTargetPercent,
        MaxErrorRatePercent = d.MaxErrorRatePercent,
        MinMessagesPerHour  = d.MinMessagesPerHour,
        MaxProcessingMs     = d.MaxProcessingMs,
        CreatedAt           = d.CreatedAt,
    };
}
