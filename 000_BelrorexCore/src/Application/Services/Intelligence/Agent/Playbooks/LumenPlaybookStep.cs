using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

/// <summary>One step of a playbook, resolved against the capability it runs.</summary>
public sealed record LumenPlaybookStep
{
    public required string Id { get; init; }

    /// <summary>Id of the capability the step runs.</summary>
    public required string CapabilityId { get; init; }

    /// <summary>The operation reference the step names.</summary>
    public required string Tool { get; init; }
    public required string Title { get; init; }
    public LumenCapabilityEffect Effect { get; init; }
    public bool RequiresApproval { get; init; }
    public bool RequiresVerification { get; init; }
    public LumenRetryContract RetryContract { get; init; }

    /// <summary>Ids of the steps that must finish first.</summary>
    public IReadOnlyList<string> DependsOn { get; init; } = [];

    /// <summary>Execution bands the step's capability can run in.</summary>
    public IReadOnlyList<string> SupportedBands { get; init; } = [];

    /// <summary>True when the run pauses after this step for the user to review.</summary>
    public bool Checkpoint { get; init; }

    /// <summary>What the step still does when no model is available (engine only); null when it cannot run then.</summary>
    public string? EngineOnlyDegradation { get; init; }

    /// <summary>True when the playbook can finish without this step.</summary>
    public bool Optional { get; init; }
}
