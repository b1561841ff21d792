/*
 * A workflow run's result: each step's output plus a summary string.
 */
using System.Collections.Generic;

namespace Belrorex.Bridge.Contracts;

public record WorkflowResult
{
	public required List<WorkflowStepResultDto> Steps   { get; init; }
	public required string                      Summary { get; init; }
}
