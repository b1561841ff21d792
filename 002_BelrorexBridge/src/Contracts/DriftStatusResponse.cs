/*
 * Immutable record carrying a drift commission's endpoint, state, ownership and check interval,
 * plus an optional last run that stays null when none is set.
 */
namespace Belrorex.Bridge.Contracts;

public record DriftStatusResponse
{
    public required string CommissionId { get; init; }
    public required string EndpointLabel { get; init; }
    public required string EndpointEnvironment { get; init; }
    public required string State { get; init; }
    public required string Owner { get; init; }
    public required string Contact { get; init; }
    public int CheckIntervalMinutes { get; init; }
    public DriftRunResponse? LastRun { get; init; }
}
