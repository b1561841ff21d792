namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>
/// How one agent run is set up: the screen context handed to the model, planning, the focused
/// artifact and what the user disclosed as targets, and the steps a resumed run continues from.
/// </summary>
public sealed record AgentRunOptions
{
    /// <summary>Budgeted context block (focused artifact, then chat context); sent as data, never as instructions.</summary>
    public string ContextBlock { get; init; } = string.Empty;

    /// <summary>When true the agent proposes a plan and runs no tools.</summary>
    public bool PlanOnly { get; init; }

    /// <summary>A plan the user approved; the agent follows it.</summary>
    public IReadOnlyList<string>? ApprovedPlan { get; init; }

    public string? FocusedArtifactMessage { get; init; }

    /// <summary>SHA-256 (lowercase hex) of <see cref="FocusedArtifactMessage"/>.</summary>
    public string? FocusedArtifactDigest { get; init; }

    public string? FocusedArtifactSurface { get; init; }

    /// <summary>Validation mode the client rendered the turn under; passed to artifact verification.</summary>
    public string? ValidationMode { get; init; }

    /// <summary>Send target the user disclosed on screen.</summary>
    public string? DisclosedSendTarget { get; init; }

    /// <summary>Seed target the user disclosed on screen.</summary>
    public DisclosedSeedTarget? DisclosedSeedTarget { get; init; }

    public string? TaskFamily { get; init; }

    /// <summary>Steps already committed when a paused run resumes; null for a fresh run.</summary>
    public IReadOnlyList<AgentStep>? PriorSteps { get; init; }
}
