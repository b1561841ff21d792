namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Request to run a workflow.
/// </summary>
public record WorkflowRunRequest
{
	/// <summary>
	/// Scenario is the only required field; Vendor and Count stay null when omitted.
	/// </summary>
	public required string             Scenario      { get; init; }
	public          string?            Vendor        { get; init; }
	/// <summary>
	/// Nullable, so an omitted Count can be told apart from zero.
	/// </summary>
	public          int?               Count         { get; init; }
	/// <summary>
	/// Lock session name.
	/// </summary>
	public          string?            LockSessionName { get; init; }
	/// <summary>
	/// Additional or overlay lock values.
	/// </summary>
	public          List<LockedValueDto>? LockedValues { get; init; }
}
