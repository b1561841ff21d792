namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>One durable run record of a conformance project.</summary>
public sealed record ConformProjectRun
{
    /// <summary>The run id.</summary>
    public required string RunId { get; init; }

    /// <summary>The project endpoint the run exercises.</summary>
    public required string EndpointId { get; init; }

    /// <summary>The readiness pack the run runs under.</summary>
    public required string ReadinessPackRef { get; init; }

    /// <summary>The artifact context the run runs in.</summary>
    public required string ArtifactContextRef { get; init; }

    /// <summary>When the run was opened.</summary>
    public required DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>The run's state.</summary>
    public required ConformRunState State { get; init; }

    /// <summary>When the run was closed; null while running (and for interrupted runs).</summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }

    /// <summary>The evidence captured at closure.</summary>
    public ConformEvidenceReference? Evidence { get; init; }

    /// <summary>The outcome counts given at closure.</summary>
    public ConformRunSummary? Summary { get; init; }
}
