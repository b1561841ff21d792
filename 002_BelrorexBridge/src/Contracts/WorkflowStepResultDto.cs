/*
 * One workflow step's output: its name, message type, message text, optional description and
 * touched entities.
 */
namespace Belrorex.Bridge.Contracts;

public record WorkflowStepResultDto
{
    public required string                Name            { get; init; }
    public required string                MessageType     { get; init; }
    public required string                Message         { get; init; }
    public          string?               Description     { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers need no null check.
    /// </summary>
    public          IReadOnlyList<string> EntitiesTouched { get; init; } = [];
}
