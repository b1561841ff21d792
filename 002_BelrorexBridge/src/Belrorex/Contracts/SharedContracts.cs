/*
 * Defines two immutable data-transfer records. One is an agent-mode verdict that pairs a maximum
 * autonomy level and approval label with permission flags and a reason. The other reports AI
 * provider status: key presence, model, locality, endpoint details and an optional capability
 * probe.
 */
using Belrorex.Bridge.Endpoints;

namespace Belrorex.Contracts;

/// <summary>
/// Every property is required, so an object initializer that leaves any of them out fails to
/// compile.
/// </summary>
public record AgentModeVerdictDto
{
    public required string MaxAutonomy { get; init; }
    public required string ApprovalLabel { get; init; }
    public required bool AgentModeAvailable { get; init; }
    public required bool ToolsAllowed { get; init; }
    public required bool WritesAllowed { get; init; }
    public required bool RequiresApprovedPlanForWrites { get; init; }
    public required string Reason { get; init; }
}

public record AiProviderStatusDto
{
    public required bool HasApiKey { get; init; }
    public string? Model { get; init; }
    public bool IsLocal { get; init; }
    public string? Endpoint { get; init; }
    public string? DeclaredLocus { get; init; }
    public string? TransportNote { get; init; }
    public CapabilityProbeStatusDto? CapabilityProbe { get; init; }
}
