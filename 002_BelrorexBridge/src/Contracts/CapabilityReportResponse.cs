/*
 * Timestamped report holding two capability-cell lists, each initialized empty rather than null.
 */
namespace Belrorex.Bridge.Contracts;

public record CapabilityReportResponse
{
    public DateTimeOffset GeneratedAt { get; init; }

    public List<CapabilityCellDto> Cells { get; init; } = new();

    public List<ValidateCapabilityCellDto> ValidateCells { get; init; } = new();
}
