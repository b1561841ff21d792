using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Topology;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>One aggregated AI health read.</summary>
public sealed record AiHealthReport
{
    public required AiDaemonStatus Daemon { get; init; }
    public required AiActiveProvider Provider { get; init; }
    public required AgentCapabilityVerdict Capability { get; init; }

    /// <summary>The widest locus provider traffic may reach.</summary>
    public required NetworkLocus EgressCeiling { get; init; }

    /// <summary>True when the managed policy supplied <see cref="EgressCeiling"/>.</summary>
    public required bool EgressManagedByPolicy { get; init; }
    public required AiPolicyStatus Policy { get; init; }
    public required LumenHostEvidence Topology { get; init; }
    public AiProviderErrorEntry? LastProviderError { get; init; }
    public double? MeasuredTokensPerSecond { get; init; }
}

/// <summary>The active provider and where it runs.</summary>
public sealed record AiActiveProvider
{
    public required string Id { get; init; }
    public string? Model { get; init; }

    /// <summary>The declared locus, else the locus of the endpoint.</summary>
    public required NetworkLocus Locus { get; init; }
    public required bool LocusDeclared { get; init; }

    /// <summary>How the locus was found.</summary>
    public string? TransportNote { get; init; }
}

/// <summary>The managed policy in force, or why none is.</summary>
public sealed record AiPolicyStatus
{
    public required bool PolicyPresent { get; init; }
    public string? SourcePath { get; init; }
    public string? ContentHash { get; init; }
    public required bool IsInvalid { get; init; }
    public AiPolicyError? Error { get; init; }
}

/// <summary>Why a policy file could not be used.</summary>
public sealed record AiPolicyError(string FilePath, string Message);
