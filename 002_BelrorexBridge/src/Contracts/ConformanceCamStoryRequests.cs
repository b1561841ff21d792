using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Bridge.Contracts;

/// <summary>Create one new run.</summary>
public record OpenConformRunRequest
{
    /// <summary>The scoping endpoint.</summary>
    public required string EndpointId { get; init; }

    /// <summary>The frozen readiness pack ref.</summary>
    public required string ReadinessPackRef { get; init; }

    /// <summary>A model-neutral artifact-context ref.</summary>
    public required string ArtifactContextRef { get; init; }
}

/// <summary>Author and commit one scenario suite as part of the local project.</summary>
public record CommitConformPackRequest
{
    /// <summary>The committed suite id.</summary>
    public required string SuiteId { get; init; }
}

/// <summary>Close one run with its single terminal state.</summary>
public record CloseConformRunRequest
{
    /// <summary>Terminal state for this close attempt.</summary>
    public required ConformRunState State { get; init; }

    /// <summary>Optional evidence reference captured at closure time.</summary>
    public ConformEvidenceReference? Evidence { get; init; }

    /// <summary>Optional ID 2 outcome summary.</summary>
    public ConformRunSummary? Summary { get; init; }
}

/// <summary>Response after applying ID 10 reconcile semantics.</summary>
public record ConformReconcileResponse
{
    /// <summary>Reconciled project model with refreshed durable store ids.</summary>
    public required ConformProject Project { get; init; }

    /// <summary>
    /// Run ids closed as Interrupted because they were in-flight without durable run context (ID 10).
    /// </summary>
    public required IReadOnlyList<string> InterruptedRunIds { get; init; }
}
