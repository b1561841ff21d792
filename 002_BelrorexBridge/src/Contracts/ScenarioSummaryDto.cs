/*
 * A scenario's listing entry; Tags defaults to an empty list, so it is never null when the client
 * leaves it out.
 */
namespace Belrorex.Bridge.Contracts;

public record ScenarioSummaryDto
{
    public required string                Id          { get; init; }
    public required string                Name        { get; init; }
    public          string?               Description { get; init; }
    public required IReadOnlyList<string> Standards   { get; init; }
    public          int                   StepCount   { get; init; }
    public          string?               Category    { get; init; }
    public          IReadOnlyList<string> Tags        { get; init; } = [];
}
