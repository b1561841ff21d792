using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Topology;

/// <summary>What a caller wants placed: a capability for a product and data class, with its context and time wishes.</summary>
public sealed record LumenTopologyAdmissionRequest
{
    public required string CapabilityId { get; init; }
    public required LumenProduct Product { get; init; }
    public required LumenDataClass DataClass { get; init; }
    public int RequiredContextTokens { get; init; }
    public int ReservedContextTokens { get; init; }

    /// <summary>The caller's estimate of the run's wall time; null when it gave none.</summary>
    public int? EstimatedWallTimeSeconds { get; init; }
    public bool ApprovalGranted { get; init; }
    public bool BackgroundRequested { get; init; }

    /// <summary>Whether a transport to the provider is available to the caller.</summary>
    public bool TransportAvailable { get; init; }
}
