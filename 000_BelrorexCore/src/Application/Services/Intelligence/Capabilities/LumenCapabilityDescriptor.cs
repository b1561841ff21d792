namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>
/// Declaration of one agent capability: its stable id, the product operation it runs
/// (<see cref="OperationRef"/>), what it reads and writes, where it can run and how it is offered.
/// </summary>
public sealed record LumenCapabilityDescriptor
{
    public required string Id { get; init; }
    public LumenProduct Product { get; init; }

    /// <summary>The product's own operation the capability runs; playbook steps refer to it.</summary>
    public required string OperationRef { get; init; }
    public IReadOnlyList<string> TaskFamilies { get; init; } = [];
    public IReadOnlyList<string> InputArtifacts { get; init; } = [];
    public IReadOnlyList<string> OutputArtifacts { get; init; } = [];
    public LumenCapabilityEffect Effect { get; init; }
    public LumenEntitlement Entitlement { get; init; }
    public IReadOnlyList<LumenDataClass> DataClasses { get; init; } = [];
    public IReadOnlyList<LumenTopology> AllowedLoci { get; init; } = [];
    public LumenModelRequirements RequiredCapabilities { get; init; } = new();
    public LumenCostClass CostClass { get; init; }
    public bool SupportsDryRun { get; init; }
    public bool RequiresApproval { get; init; }
    public bool RequiresVerification { get; init; }
    public LumenRetryContract RetryContract { get; init; }
    public LumenCapabilityAvailability Availability { get; init; }
    public string? UnavailableReason { get; init; }
    public IReadOnlyList<LumenCapabilityProjection> Projections { get; init; } = [];
}
